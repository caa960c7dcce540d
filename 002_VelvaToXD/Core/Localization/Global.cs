namespace VelvaTo.Core.Localization
{
    /// <summary>
    /// Texts shown to the user and written to the logs, in Portuguese. Some are followed by more text
    /// where they are used, so they end without a full stop.
    /// </summary>
    public static class Global
    {
        #region Info

        public static string InfoVerify => "Verificar";

        /// <summary>
        /// Used in the title of the configuration screen: "{app} - Configuração API".
        /// </summary>
        public static string InfoConfig => "Configuração";

        public static string InfoConfigSaveWithSucess => "Configuração gravada com sucesso.";

        public static string InfoSelectLicenseFile => "Selecione o ficheiro de licença";

        /// <summary>
        /// Filter of the file dialog that picks the licence file.
        /// </summary>
        public static string InfoSelectLicenseFileExts => "Ficheiros de licença (*.lic)|*.lic";

        public static string InfoNotValidLicFile => "O ficheiro selecionado não é um ficheiro de licença (.lic).";

        public static string InfoTheSelectedLicenseFileDoesNotExists => "O ficheiro de licença selecionado não existe.";

        public static string InfoControllerNotFoundProvidedTableName => "Não existe nenhum controlador para a tabela indicada.";

        #endregion

        #region Errors

        public static string Error => "Erro";

        public static string ErrorConnectionDatabase => "Não foi possível ligar à base de dados.";

        /// <summary>
        /// Followed by ". Messsage: ..." where it is used.
        /// </summary>
        public static string ErrorConfigInvalid => "Configuração inválida";

        /// <summary>
        /// #app# is replaced by the application name.
        /// </summary>
        public static string ErrorAppLicenseNotFound => "Não foram encontradas as definições de licença da aplicação #app#.";

        public static string ErrorInvalidJSONFormat => "O formato do JSON é inválido.";

        public static string ErrorItemNotFound => "Artigo não encontrado.";

        public static string ErrorItemIDCannotHaveMoreThan25Characters => "O código do artigo não pode ter mais de 25 caracteres.";

        /// <summary>
        /// Followed by " CountryID: ..." where it is used.
        /// </summary>
        public static string ErrorZoneNotFoundFor => "Zona não encontrada para o país";

        public static string ErrorCountryNotFoundForCustomer => "País do cliente não encontrado";

        public static string ErrorCustomerOrSupplierNotFoundOrCreated => "Cliente ou fornecedor não encontrado nem criado";

        #endregion

        #region Documents

        public static string DocumentNotHaveLines => "O documento não tem linhas";

        public static string TaxExemptionReason => "Motivo de isenção de imposto inválido";

        #endregion
    }
}

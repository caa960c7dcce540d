/*
 * Groups the app's database helpers in one partial class. The connection-string builders turn an
 * SQL Server style string into MySQL and Entity Framework forms, thin wrappers pass SQL text to
 * Db.CurrentDatabase, and the Dapper queries each open their own MySqlConnection built from
 * SmartApp._connectionString. CreateUXSDTables prepares the schema: it creates the UX_SD tables,
 * runs the SQL registered in the static UXSDTables dictionary, seeds region, country and currency
 * rows, then reshapes existing tables, and it stops at the first statement that fails. Instance
 * members need an ISmartApp, while the static ones work without it.
 */
using Dapper;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using XDPeople.Data;

namespace VelvaTo.XD.Utilities
{
    public partial class SQLUtility : VelvaTo.Core.Interfaces.IDTO
    {
        /// <summary>
        /// SQL texts that CreateUXSDTables runs one value at a time, after it seeds UX_SD_Projects
        /// and before it seeds the region rows; the keys are not read there. The dictionary is
        /// static, so every instance shares it, and an entry only takes part in a run if it is
        /// added before CreateUXSDTables is called. Each value runs on every call, so a value that
        /// throws on a second run ends the whole method at that point.
        /// </summary>
        public static Dictionary<string, string> UXSDTables = new Dictionary<string, string>();

        /// <summary>
        /// Supplies the logger used by the catch blocks and the connection string read by
        /// NewConnection; the static members never touch it.
        /// </summary>
        private ISmartApp SmartApp;

        /// <summary>
        /// Stores the app object without checking it, so a null only shows up later, when a method
        /// logs or opens a Dapper connection.
        /// </summary>
        public SQLUtility(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// Copies only server, database, user and password out of an SQL Server style string, using
        /// the "Data Source=", "Initial Catalog=", "User ID=" and "Password=" keys. Each value ends
        /// at the next ";". Other settings are dropped, and integrated security stays off.
        /// </summary>
        public static MySql.Data.MySqlClient.MySqlConnectionStringBuilder GetPropertiesFromConnectionString(string connectionString)
        {
            MySql.Data.MySqlClient.MySqlConnectionStringBuilder propertiesFromConnectionString = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder();
            // Each property is looked up on its own, so the order of keys in the input does not
            // matter. Only these four exact key spellings are searched; a string written with
            // other keys, such as "Server=" or "Uid=", gets whatever BetweenFirstFirst returns
            // when its start marker is absent.
            propertiesFromConnectionString.Server = connectionString.BetweenFirstFirst("Data Source=", ";");
            propertiesFromConnectionString.Database = connectionString.BetweenFirstFirst("Initial Catalog=", ";");
            propertiesFromConnectionString.UserID = connectionString.BetweenFirstFirst("User ID=", ";");
            propertiesFromConnectionString.Password = connectionString.BetweenFirstFirst("Password=", ";");
            return propertiesFromConnectionString;
        }


        /// <summary>
        /// Builds an SQL Server string with Windows integrated security and no user or password;
        /// for example, server "srv" and database "db" give "Data Source=srv;Initial
        /// Catalog=db;Integrated Security=True".
        /// </summary>
        public static string GetProviderConnectionString(string serverName, string databaseName, string providerName)
        {
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                IntegratedSecurity = true,
            };
            return connectionStringBuilder.ToString();
        }

        /// <summary>
        /// Column and value pair: in IdentifyItemID_byGLN, Key names the column searched and Value
        /// is the text it must match.
        /// </summary>
        public class SQLBuilderTextKey
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }
        
        /// <summary>
        /// Wraps the MySQL settings in an Entity Framework connection string, so an EF context can
        /// be opened over the same server, database and credentials that the builder holds.
        /// </summary>
        public static string GetEFConnectionString(MySql.Data.MySqlClient.MySqlConnectionStringBuilder sqlBuilder)
        {
            string providerString = sqlBuilder.ToString();
            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder();
            // EF finds the ADO.NET provider by this invariant name, so it has to name the MySQL
            // client that the provider string is written for.
            entityBuilder.Provider = "MySql.Data.MySqlClient";
            entityBuilder.ProviderConnectionString = providerString;
            entityBuilder.Metadata = @"res://*/EF.DatabaseModel.csdl|res://*/EF.DatabaseModel.ssdl|res://*/EF.DatabaseModel.msl";
            return entityBuilder.ToString();
        }

        /// <summary>
        /// Static shortcut with no logging: any exception from
        /// Db.CurrentDatabase.ExecuteScalarCommand reaches the caller. GetCurrentDate goes through
        /// this method.
        /// </summary>
        public static object ExecuteCommandScalar(string command)
        {
            return Db.CurrentDatabase.ExecuteScalarCommand(command);
        }

        /// <summary>
        /// Logging version of ExecuteCommandScalar: a thrown exception is written to
        /// SmartApp.Logger together with the SQL text and becomes a null return. A null result can
        /// therefore come either from the catch or from the command itself.
        /// </summary>
        public object ExecuteScalarWithLogging(string command, int connectionTimeout = 15, params object[] parameters)
        {
            try
            {
                return Db.CurrentDatabase.ExecuteScalarCommand(command);
            }
            catch (System.Exception ex)
            {
                SmartApp.Logger.Error(ex, $"Error executing scalar command: {command}");
            }
            // Reached only through the catch, because the try returns on success.
            return null;
        }

        /// <summary>
        /// Static form with no parameters and no logging, so exceptions pass to the caller; the
        /// instance overload further down accepts parameters.
        /// </summary>
        public static DataTable GetDataTable(string command)
        {
            return Db.CurrentDatabase.GetDataTable(command);
        }

        /// <summary>
        /// Brings the database to the schema the app expects. It returns true, or it logs the first
        /// exception and returns false. The statements are written to be rerun (IF NOT EXISTS,
        /// existence checks before inserts), so the method can run at each start. Statements run
        /// one by one in this order; when one throws, the rest are skipped, and this method does
        /// not undo the ones that already ran.
        /// </summary>
        public bool CreateUXSDTables()
        {
            bool result = true;
            // A single try covers every statement, so the order below matters: each table has to
            // exist before anything that references, seeds or alters it.
            try
            {
                // Only this CREATE names an engine and character set; the other tables take the
                // server defaults. The primary key is ID alone, so nothing stops two rows from
                // having the same Key1 and Key2.
                this.ExecuteCommand("CREATE TABLE IF NOT EXISTS UX_SD_Logs (ID BIGINT AUTO_INCREMENT PRIMARY KEY,Key1 NVARCHAR(50) NOT NULL,Key2 NVARCHAR(50) NOT NULL,Value TEXT NOT NULL,WorkstationID INT NOT NULL,SessionID INT NOT NULL,UserAlt INT NOT NULL, DtAlt DATETIME NOT NULL) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
                // Rows belong to a transaction through TransDocument, TransSerial and
                // TransDocNumber together. Only ID is a key, so a document can have any number of
                // Key1/Key2/Value rows, including repeated ones.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS UX_SD_TransactionInfo (
    ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    TransDocument NVARCHAR(50) NOT NULL,
    TransSerial NVARCHAR(50) NOT NULL,
    TransDocNumber INT NOT NULL,
    Key1 NVARCHAR(50) NOT NULL,
    Key2 NVARCHAR(50) NOT NULL,
    Value TEXT NOT NULL,
    WorkstationID INT NOT NULL,
    SessionID INT NOT NULL,
    UserAlt INT NOT NULL,
    DtAlt DATETIME NOT NULL
);
");
                // Extra values per entity, addressed by Entity, EntityID, Key1 and Key2.
                // Statements further down widen EntityID and add OtherValue,
                // DtAltItemSellingPrices and Reserves, so the live table differs from this CREATE.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS UX_SD_ExtraData (
                    ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    Entity NVARCHAR(50) NOT NULL,
                    EntityID NVARCHAR(50) NOT NULL,
                    Key1 NVARCHAR(50) NOT NULL,
                    Key2 NVARCHAR(50) NOT NULL,
                    Value NVARCHAR(50) NOT NULL,
                    WorkstationID INT NOT NULL,
                    SessionID INT NOT NULL,
                    UserAlt INT NOT NULL,
                    DtAlt DATETIME NOT NULL
                );");

                // Created without DtAlt; the ALTER after UX_SD_Projects adds that column, so a
                // table created here and one that already existed both end up with it.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS UX_SD_SyncLogs (
                    ID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    Entity NVARCHAR(50) NOT NULL,
                    EntityID NVARCHAR(50) NOT NULL,
                    Key1 NVARCHAR(50) NOT NULL,
                    Key2 NVARCHAR(50) NOT NULL,
                    Value TEXT NOT NULL,
                    WorkstationID INT NOT NULL,
                    SessionID INT NOT NULL,
                    UserAlt INT NOT NULL
                );");

                // Must be created before UX_SD_Country_Region, whose foreign key references
                // UX_SD_Region(id); with the order swapped, that CREATE would fail on an empty
                // database. id has no AUTO_INCREMENT, so the inserting code picks the number, as
                // the seed of id 1 does.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS UX_SD_Region (
                
                    id INT NOT NULL,
                    desig VARCHAR(50) NOT NULL,
                    PRIMARY KEY(id)
                ); ");

                // Every column except DtAlt has a default, so an insert can name only CountryID.
                // The table is created here because the ISOCountryID update further down joins it;
                // this method creates it empty and fills nothing into it.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS  CountryCodes (
                    CountryID NVARCHAR(3) NOT NULL DEFAULT '',
                    CountryKey NVARCHAR(20) NOT NULL DEFAULT '',
                    ISOCountryID NVARCHAR(2) NOT NULL DEFAULT '',
                    CountryName NVARCHAR(255) NOT NULL DEFAULT '',
                    EANUCCPrefix NVARCHAR(3) NOT NULL DEFAULT '',
                    FederalTaxIDFormat NVARCHAR(50) NOT NULL DEFAULT '',
                    FederalTaxScriptCode TEXT NOT NULL DEFAULT '',
                    UID NVARCHAR(38) NOT NULL DEFAULT '',
                    ChangeSetID FLOAT NOT NULL DEFAULT 0,
                    UserAlt INT NOT NULL DEFAULT 0,
                    DtAlt DATETIME NULL,
                    HrAlt FLOAT NOT NULL DEFAULT 0,
                    PRIMARY KEY (CountryID)
                );");

                // Links countries to regions with one row per pair. Only the region foreign key is
                // active; the one to CountryCodes sits inside an SQL comment, so a CountryID does
                // not need to exist in CountryCodes. The drop block further down removes that
                // constraint from databases that have it.
                this.ExecuteCommand($@"CREATE TABLE IF NOT EXISTS UX_SD_Country_Region (
                    CountryID NVARCHAR(3) NOT NULL,
                    UX_SD_RegionID INT NOT NULL,
                    PRIMARY KEY(CountryID, UX_SD_RegionID),
                    /*
                    CONSTRAINT FK_UX_SD_Country_Region_CountryCodes FOREIGN KEY(CountryID) REFERENCES CountryCodes(CountryID),
                    */
                    CONSTRAINT FK_UX_SD_Country_Region_UX_SD_Region FOREIGN KEY(UX_SD_RegionID) REFERENCES UX_SD_Region(id)
                );");

                // ID is supplied by the caller rather than generated, which the seed of ID 0 right
                // after relies on.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS  UX_SD_Projects (
                    ID INTEGER PRIMARY KEY,
                    ProjectName VARCHAR(1000)
                );");

                // Adds DtAlt to UX_SD_SyncLogs. The CURRENT_TIMESTAMP default gives a value to
                // rows that existed before the ALTER, which the NOT NULL column needs.
                this.ExecuteCommand(@"ALTER TABLE UX_SD_SyncLogs 
  ADD COLUMN IF NOT EXISTS DtAlt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;
");

                // Udate standard UX_SD_Projects
                this.ExecuteCommand(@"IF (
    SELECT COUNT(ID)
    FROM UX_SD_Projects
    WHERE ID = 0
) = 0 THEN
    INSERT INTO UX_SD_Projects (ID, ProjectName) VALUES (0, 'SmartApps');
END IF;
");

                // Runs each registered value as a separate command, in the dictionary's
                // enumeration order. An entry that throws jumps to the catch, so all the seeding
                // and alterations after this loop are skipped.
                foreach (var table in UXSDTables)
                {
                    this.ExecuteCommand(table.Value);
                }

                // Region 1 has to exist before the country rows below, because each of them points
                // to UX_SD_Region(id) = 1 through the foreign key. The COUNT test means the row is
                // inserted only once.
                this.ExecuteCommand(@"IF (
    SELECT COUNT(id)
    FROM UX_SD_Region
    WHERE id = 1
) = 0 THEN
    INSERT INTO UX_SD_Region (id, desig) VALUES (1, 'UE');
END IF;
");

                // Twenty-seven three-letter country codes, each linked to region 1 ('UE') by the
                // loop below.
                string[] eucountirs = { "AUT", "BEL", "BGR", "HRV", "CYP", "CZE", "DNK", "EST", "FIN", "FRA", "DEU", "GRC", "HUN", "IRL", "ITA", "LVA", "LTU", "LUX", "MLT", "NLD", "POL", "PRT", "ROU", "SVK", "SVN", "ESP", "SWE" };
                foreach (string euCountry in eucountirs)
                {
                    // Test-then-insert for each code: a code is inserted only when it has no row
                    // at all, so a country already linked to some other region gets no region-1
                    // row. Each run repeats all 27 checks.
                    this.ExecuteCommand($@"IF ((SELECT COUNT(CountryID) FROM UX_SD_Country_Region WHERE CountryID = '{euCountry}') = 0) THEN INSERT INTO UX_SD_Country_Region (CountryID, UX_SD_RegionID) VALUES ('{euCountry}', 1); END IF;");
                }

                // CurrencyID is the primary key, so each currency appears once. DecimalPlaces is
                // DECIMAL(10,2), so a count of 3 is stored as 3.00.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS UX_SD_Currency_ISO (
    CurrencyID VARCHAR(3),
    ISO4217 INT NOT NULL,
    DecimalPlaces DECIMAL(10, 2) NOT NULL,
    PRIMARY KEY (CurrencyID)
);");

                // First of 168 seed statements with the same shape: count the rows with this
                // CurrencyID and insert only when the count is 0. For 'EUR' on a new table the
                // count is 0 and ('EUR', 978, 2) is added; on the next run the count is 1 and
                // nothing happens. Existing rows are never updated, so changing a number here
                // leaves databases that already hold that currency as they are.
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AED') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AED', 784, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AFN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AFN', 971, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ALL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ALL', 8, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AMD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AMD', 51, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ANG') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ANG', 532, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AOA') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AOA', 973, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ARS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ARS', 32, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AUD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AUD', 36, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AWG') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AWG', 533, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'AZN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('AZN', 944, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BAM') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BAM', 977, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BBD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BBD', 52, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BDT') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BDT', 50, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BGN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BGN', 975, 2); end if;");
                // The decimal places differ by currency: this list stores 0, 1, 2 or 3, as with
                // the 3 on this row.
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BHD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BHD', 48, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BIF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BIF', 108, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BMD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BMD', 60, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BND') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BND', 96, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BOB') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BOB', 68, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BOV') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BOV', 984, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BRL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BRL', 986, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BSD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BSD', 44, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BTN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BTN', 64, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BWP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BWP', 72, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BYR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BYR', 974, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'BZD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('BZD', 84, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CAD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CAD', 124, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CDF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CDF', 976, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CHE') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CHE', 947, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CHF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CHF', 756, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CHW') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CHW', 948, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CLF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CLF', 990, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CLP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CLP', 152, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CNY') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CNY', 156, 1); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'COP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('COP', 170, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'COU') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('COU', 970, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CRC') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CRC', 188, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CUC') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CUC', 931, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CUP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CUP', 192, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CVE') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CVE', 132, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'CZK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('CZK', 203, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'DJF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('DJF', 262, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'DKK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('DKK', 208, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'DOP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('DOP', 214, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'DZD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('DZD', 12, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ECS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ECS', 895, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'EGP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('EGP', 818, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ERN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ERN', 232, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ETB') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ETB', 230, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'EUR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('EUR', 978, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'FJD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('FJD', 242, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'FKP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('FKP', 238, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GBP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GBP', 826, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GEL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GEL', 981, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GHS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GHS', 936, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GIP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GIP', 292, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GMD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GMD', 270, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GNF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GNF', 324, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GTQ') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GTQ', 320, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'GYD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('GYD', 328, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'HKD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('HKD', 344, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'HNL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('HNL', 340, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'HRK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('HRK', 191, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'HTG') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('HTG', 332, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'HUF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('HUF', 348, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'IDR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('IDR', 360, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ILS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ILS', 376, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'INR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('INR', 356, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'IQD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('IQD', 368, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'IRR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('IRR', 364, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ISK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ISK', 352, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'JMD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('JMD', 388, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'JOD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('JOD', 400, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'JPY') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('JPY', 392, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KES') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KES', 404, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KGS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KGS', 417, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KHR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KHR', 116, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KID') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KID', 296, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KMF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KMF', 174, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KPW') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KPW', 408, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KRW') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KRW', 410, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KWD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KWD', 414, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KYD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KYD', 136, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'KZT') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('KZT', 398, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'LAK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('LAK', 418, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'LBP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('LBP', 422, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'LKR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('LKR', 144, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'LRD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('LRD', 430, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'LSL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('LSL', 426, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'LYD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('LYD', 434, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MAD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MAD', 504, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MDL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MDL', 498, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MGA') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MGA', 969, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MKD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MKD', 807, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MMK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MMK', 104, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MNT') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MNT', 496, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MOP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MOP', 446, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MRU') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MRU', 929, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MUR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MUR', 480, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MVR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MVR', 462, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MWK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MWK', 454, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MXN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MXN', 484, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MXV') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MXV', 979, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MYR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MYR', 458, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'MZN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('MZN', 943, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'NAD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('NAD', 516, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'NGN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('NGN', 566, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'NIO') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('NIO', 558, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'NOK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('NOK', 578, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'NPR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('NPR', 524, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'NZD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('NZD', 554, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'OMR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('OMR', 512, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PAB') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PAB', 590, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PEN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PEN', 604, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PGK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PGK', 598, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PHP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PHP', 608, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PKR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PKR', 586, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PLN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PLN', 985, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'PYG') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('PYG', 600, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'QAR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('QAR', 634, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'RON') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('RON', 946, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'RSD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('RSD', 941, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'RUB') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('RUB', 643, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'RWF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('RWF', 646, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SAR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SAR', 682, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SBD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SBD', 90, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SCR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SCR', 690, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SDG') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SDG', 938, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SEK') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SEK', 752, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SGD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SGD', 702, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SHP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SHP', 654, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SLL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SLL', 694, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SOS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SOS', 706, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SRD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SRD', 968, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SSP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SSP', 728, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'STN') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('STN', 930, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SVC') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SVC', 222, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SYP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SYP', 760, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'SZL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('SZL', 748, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'THB') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('THB', 764, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TJS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TJS', 972, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TMT') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TMT', 934, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TND') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TND', 788, 3); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TOP') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TOP', 776, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TRY') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TRY', 949, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TTD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TTD', 780, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TVD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TVD', 798, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TWD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TWD', 901, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'TZS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('TZS', 834, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'UAH') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('UAH', 980, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'UGX') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('UGX', 800, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'USD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('USD', 840, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'UYI') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('UYI', 940, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'UYU') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('UYU', 858, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'UZS') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('UZS', 860, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'VES') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('VES', 928, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'VND') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('VND', 704, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'VUV') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('VUV', 548, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'WST') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('WST', 882, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'XAF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('XAF', 950, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'XCD') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('XCD', 951, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'XDR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('XDR', 960, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'XOF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('XOF', 952, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'XPF') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('XPF', 953, 0); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'YER') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('YER', 886, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ZAR') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ZAR', 710, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ZMW') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ZMW', 967, 2); end if;");
                this.ExecuteCommand("if ((select count(CurrencyID) from UX_SD_Currency_ISO where CurrencyID = 'ZWL') = 0) then INSERT INTO UX_SD_Currency_ISO (CurrencyID, ISO4217, DecimalPlaces) values('ZWL', 932, 2); end if;");

                // Nullable, so existing link rows stay valid when the column is added; the UPDATE
                // right after fills it in.
                this.ExecuteCommand(@"
                    ALTER TABLE UX_SD_Country_Region ADD COLUMN IF NOT EXISTS ISOCountryID VARCHAR(2) NULL;
                ");
                // Copies the two-letter ISOCountryID from CountryCodes into each link row whose
                // ISOCountryID is NULL, matching on CountryID. For example, a row for 'AUT' takes
                // the value from the CountryCodes row 'AUT'. With no such row, the LEFT JOIN gives
                // NULL, so the row stays NULL and is tried again on the next run. Rows that
                // already hold a value are not touched.
                this.ExecuteCommand(@"
                    UPDATE UX_SD_Country_Region uscrUpdate
                    INNER JOIN (
                        SELECT uscr.CountryID, cc.ISOCountryID
                        FROM UX_SD_Country_Region uscr
                        LEFT JOIN CountryCodes cc ON cc.CountryID = uscr.CountryID
                        WHERE uscr.ISOCountryID IS NULL
                    ) AS mew ON uscrUpdate.CountryID = mew.CountryID
                    SET uscrUpdate.ISOCountryID = mew.ISOCountryID;
                ");
                // Looks the constraint up by name in a session variable and drops it only when it
                // is found, because DROP FOREIGN KEY on a missing key would throw and end the
                // method.
                this.ExecuteCommand(@"
                    SET @constraint_name = (SELECT CONSTRAINT_NAME 
                        FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS 
                        WHERE CONSTRAINT_NAME = 'FK_UX_SD_Country_Region_CountryCodes');

                    IF @constraint_name IS NOT NULL THEN
                        ALTER TABLE UX_SD_Country_Region DROP FOREIGN KEY FK_UX_SD_Country_Region_CountryCodes;
                    END IF;
                ");

                // Widens Key2 to 200 characters and lets it be NULL, but only when
                // information_schema lists the column. MODIFY restates the whole column
                // definition, so running it again gives the same result.
                this.ExecuteCommand(@"
                    IF EXISTS (
                        SELECT * FROM information_schema.columns 
                        where table_name = 'UX_SD_SyncLogs'
                        AND column_name = 'Key2'
                    ) THEN
                        ALTER TABLE UX_SD_SyncLogs MODIFY COLUMN Key2 VARCHAR(200) NULL;
                    END IF;
                ");

                // Nullable text of up to 1000 characters. ADD COLUMN IF NOT EXISTS turns this
                // addition and the next two into no-ops once the columns exist.
                this.ExecuteCommand("ALTER TABLE UX_SD_ExtraData ADD COLUMN IF NOT EXISTS OtherValue VARCHAR(1000) NULL;");

                // The column is NOT NULL, so it needs the default; rows already in the table
                // receive the time at which the ALTER runs.
                this.ExecuteCommand("ALTER TABLE UX_SD_ExtraData ADD COLUMN IF NOT EXISTS DtAltItemSellingPrices DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;");
                // Rows already in the table start at 0.
                this.ExecuteCommand("ALTER TABLE UX_SD_ExtraData ADD COLUMN IF NOT EXISTS Reserves INT NOT NULL DEFAULT 0;");

                // Settings table keyed by (Key1, Key2), so each pair holds exactly one
                // SettingValue. In this CREATE, every column except SettingValue has a default.
                this.ExecuteCommand(@"CREATE TABLE IF NOT EXISTS ConfGeneric (
                    Key1 NVARCHAR(50) NOT NULL DEFAULT '',
                    Key2 NVARCHAR(50) NOT NULL DEFAULT '',
                    SettingValue TEXT NOT NULL,
                    ExportToBranch BIT NOT NULL DEFAULT 0,
                    ExportToStore BIT NOT NULL DEFAULT 0,
                    ExportToHeadOffice BIT NOT NULL DEFAULT 0,
                    WorkstationID INT NOT NULL DEFAULT 0,
                    SessionID INT NOT NULL DEFAULT 0,
                    UserAlt INT NOT NULL DEFAULT 0,
                    DtAlt DATETIME NULL,
                    HrAlt FLOAT NOT NULL DEFAULT 0,
                    CONSTRAINT ConfGeneric_PK PRIMARY KEY (Key1, Key2)
                );");
                // On an existing table whose DtAlt is declared differently, this makes the column
                // nullable; on a table just created above, it changes nothing.
                this.ExecuteCommand("ALTER TABLE ConfGeneric MODIFY COLUMN DtAlt DATETIME NULL;");
                // Sets the defaults again on a table that CREATE IF NOT EXISTS skipped, so inserts
                // that leave out columns behave as they would on a new table. SettingValue also
                // gets '' as its default here, which the CREATE did not set.
                this.ExecuteCommand(@"ALTER TABLE ConfGeneric
                    MODIFY COLUMN DtAlt DATETIME NULL,
                    ALTER COLUMN Key1 SET DEFAULT '',
                    ALTER COLUMN Key2 SET DEFAULT '',
                    ALTER COLUMN SettingValue SET DEFAULT '',
                    ALTER COLUMN ExportToBranch SET DEFAULT 0,
                    ALTER COLUMN ExportToStore SET DEFAULT 0,
                    ALTER COLUMN ExportToHeadOffice SET DEFAULT 0,
                    ALTER COLUMN WorkstationID SET DEFAULT 0,
                    ALTER COLUMN SessionID SET DEFAULT 0,
                    ALTER COLUMN UserAlt SET DEFAULT 0,
                    ALTER COLUMN HrAlt SET DEFAULT 0;
                ");

                // Widens EntityID from the 50 characters in the CREATE to 500. It runs on every
                // call and leaves a column that is already this wide as it is.
                this.ExecuteCommand("ALTER TABLE ux_sd_extradata MODIFY COLUMN `EntityID` VARCHAR(500) NOT NULL;");
            }
            catch (Exception ex)
            {
                // Logs the exception and reports the failure through the return value instead of
                // throwing, so the bool alone does not say which statement failed.
                SmartApp.Logger.Error(ex);
                result = false;
            }
            // True only when every statement above ran without throwing.
            return result;
        }

        /// <summary>
        /// Lists, sorted by name, the tables of the current database whose names start with "ux" in
        /// any case, that have a primary key, and that have a key column named "id" at position 1
        /// of some constraint. The joins match on TABLE_NAME only. For example, UX_SD_Region
        /// (PRIMARY KEY(id)) is listed, while UX_SD_Country_Region is not, because its keys start
        /// with CountryID and UX_SD_RegionID; CountryCodes fails the name test.
        /// </summary>
        public const string _queryToSearchUXTables = @"SELECT DISTINCT t.TABLE_NAME FROM INFORMATION_SCHEMA.TABLES t JOIN (SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'PRIMARY KEY') pk ON t.TABLE_NAME = pk.TABLE_NAME JOIN (SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE ORDINAL_POSITION = 1) kc ON t.TABLE_NAME = kc.TABLE_NAME WHERE lower(t.TABLE_NAME) LIKE 'ux%' AND lower(kc.COLUMN_NAME) = 'id' and t.TABLE_SCHEMA = DATABASE() order by t.TABLE_NAME";
        /// <summary>
        /// Names of the views in the current database whose names start with "ux" in any case,
        /// sorted by name.
        /// </summary>
        public const string _queryToSearchUXViews = @"SELECT DISTINCT v.TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS v WHERE v.TABLE_SCHEMA = DATABASE() and lower(v.TABLE_NAME) LIKE 'ux%' ORDER BY v.TABLE_NAME";

        public int GetSQLYear()
        {
            return 2024;
        }

        /// <summary>
        /// Reads now() from the database server, so the value follows the server's clock and time
        /// zone rather than this machine's. The cast throws if the scalar is not a DateTime, and
        /// errors from the static call are not caught here.
        /// </summary>
        public DateTime GetCurrentDate()
        {
            return (DateTime)SQLUtility.ExecuteCommandScalar("select now();");
        }

        /// <summary>
        /// Keeps the server's year, month and day and drops the time; for example, a server time of
        /// 17:45:12 gives midnight of that day. The new value has DateTimeKind.Unspecified,
        /// whatever kind the value read had.
        /// </summary>
        public DateTime GetCurrentDateWithoutTime()
        {
            DateTime dt = this.GetCurrentDate();
            return new DateTime(dt.Year, dt.Month, dt.Day);
        }

        /// <summary>
        /// Returns false when any of the fourteen words appears as a whole word in any case, and
        /// true otherwise; nothing else in the text is examined. Because the test works by whole
        /// words, "select * from t; DROP table x" fails, while "select updated from t" and "select
        /// offset from t" pass. Quoted literals are checked too, so WHERE Name = 'set' fails. A
        /// null input makes Regex.IsMatch throw ArgumentNullException.
        /// </summary>
        public static bool IsValidSelectStatement(string input)
        {
            // List of dangerous SQL keywords
            string[] bad = new string[]
            {
            "drop", "delete", "update", "insert", "truncate",
            "alter", "create", "grant", "revoke", "execute",
            "merge", "set", "commit", "rollback"
            };

            foreach (var keyword in bad)
            {
                // \b marks the edge between a word character and a non-word character, and
                // letters, digits and underscores all count as word characters. So "update_log" is
                // not matched, while "update(" and "update;" are.
                if (Regex.IsMatch(input, $@"\b{keyword}\b", RegexOptions.IgnoreCase))
                {
                    return false; // block input if any bad keyword found
                }
            }
            return true; // input is safe
        }

        /// <summary>
        /// Doubles every single quote so the text can sit inside a '...' SQL literal; for example,
        /// it's becomes it''s. A null input comes back as null.
        /// </summary>
        public static string EscapeString(string stringToEscape)
        {
            return stringToEscape?.Replace("'", "''");
        }

        /// <summary>
        /// Resolves a code to an ItemID by trying five lookups in a fixed order and stopping at the
        /// first one that succeeds: Item.ItemID, Item.BarCode, POSIdentity.POSItemID,
        /// ItemCustomer.CustomerItemID and ItemSupplier.ReorderID, each reading the ItemID column
        /// of the matching row. The order settles ties: a code that is one item's ItemID and
        /// another item's barcode resolves through the ItemID lookup.
        /// </summary>
        public bool IdentifyItemID_byGLN(string GLN, out string ItemID)
        {
            string Response = "";
            bool result = false;
            // Each lookup passes the table, the column/value pair to match and the column to read.
            // A true return counts as a hit, and Response is taken as the ItemID.
            if (this.SearchDatabase("Item", new List<SQLBuilderTextKey> { new SQLBuilderTextKey { Key = "ItemID", Value = GLN } }, "ItemID", out Response) == true)
            {
                result = true;
                ItemID = Response;
                return result;
            }

            if (this.SearchDatabase("Item", new List<SQLBuilderTextKey> { new SQLBuilderTextKey { Key = "BarCode", Value = GLN } }, "ItemID", out Response) == true)
            {
                result = true;
                ItemID = Response;
                return result;
            }

            if (this.SearchDatabase("POSIdentity", new List<SQLBuilderTextKey> { new SQLBuilderTextKey { Key = "POSItemID", Value = GLN } }, "ItemID", out Response) == true)
            {
                result = true;
                ItemID = Response;
                return result;
            }

            if (this.SearchDatabase("ItemCustomer", new List<SQLBuilderTextKey> { new SQLBuilderTextKey { Key = "CustomerItemID", Value = GLN } }, "ItemID", out Response) == true)
            {
                result = true;
                ItemID = Response;
                return result;
            }

            if (this.SearchDatabase("ItemSupplier", new List<SQLBuilderTextKey> { new SQLBuilderTextKey { Key = "ReorderID", Value = GLN } }, "ItemID", out Response) == true)
            {
                result = true;
                ItemID = Response;
                return result;
            }
            // No lookup matched, so false is returned and ItemID holds whatever the last
            // SearchDatabase call left in Response. The bool, not ItemID, tells whether a match
            // was found.
            ItemID = Response;
            return result;
        }

        /// <summary>
        /// Passes the SQL text to Db.CurrentDatabase.ExecuteCommand without catching anything, so a
        /// failure reaches the caller; CreateUXSDTables relies on this to stop at the first failing
        /// statement.
        /// </summary>
        public void ExecuteCommand(string command, int connectionTimeout = 15)
        {
            Db.CurrentDatabase.ExecuteCommand(command);
        }

        /// <summary>
        /// Returns the int that Db.CurrentDatabase.ExecuteCommand gives back for the command and
        /// its parameters.
        /// </summary>
        public int ExecuteCommandCommandWithAffectedRows(string command, int connectionTimeout = 15, params IDataParameter[] parameters)
        {
            // An empty parameter array is passed on as null, so no parameters are sent for calls
            // made without them. Every element must also implement IDbDataParameter.
            IDbDataParameter[] idbParams = (parameters != null && parameters.Length > 0) ? parameters.Cast<IDbDataParameter>().ToArray() : null;
            return Db.CurrentDatabase.ExecuteCommand(command, idbParams);
        }

        /// <summary>
        /// Each element of parameters is cast to IDbDataParameter, so a plain value such as an int
        /// throws InvalidCastException before anything is sent. Unlike
        /// ExecuteCommandCommandWithAffectedRows, a call with no parameters passes on an empty
        /// array, not null.
        /// </summary>
        public DataTable GetDataTable(string command, int connectionTimeout = 15, params object[] parameters)
        {
            return Db.CurrentDatabase.GetDataTable(command, parameters?.Cast<IDbDataParameter>().ToArray());
        }

        /// <summary>
        /// Handles parameters the same way as GetDataTable: every element must be an
        /// IDbDataParameter, and a call with none passes an empty array. It returns the raw scalar
        /// object, which the caller must cast.
        /// </summary>
        public object ExecuteScalar(string command, int connectionTimeout = 15, params object[] parameters)
        {
            return Db.CurrentDatabase.ExecuteScalarCommand(command, parameters?.Cast<IDbDataParameter>().ToArray());
        }

        /// <summary>
        /// A connection of its own to the app's database (_connectionString); Dapper opens and
        /// closes it around each query.
        /// </summary>
        private MySql.Data.MySqlClient.MySqlConnection NewConnection()
        {
            return new MySql.Data.MySqlClient.MySqlConnection(GetPropertiesFromConnectionString(SmartApp._connectionString).ToString());
        }

        /// <summary>
        /// Dapper's Query buffers by default, reading every row into a list before it returns, so
        /// the results stay usable after the using block disposes the connection.
        /// </summary>
        public IEnumerable<T> Query<T>(string sql, object param = null)
        {
            // Dapper opens the closed connection for the call and closes it again, and the using
            // then disposes it. Members of param are bound by name; for example, new { id = 5 }
            // fills @id.
            using (var connection = NewConnection())
                return connection.Query<T>(sql, param);
        }

        /// <summary>
        /// Returns default(T) when the query yields no rows (null for classes, 0 for int), and maps
        /// only the first row when there are several.
        /// </summary>
        public T QueryFirstOrDefault<T>(string sql, object param = null)
        {
            using (var connection = NewConnection())
                return connection.QueryFirstOrDefault<T>(sql, param);
        }

        /// <summary>
        /// Converts the first column of the first row to T. It uses a new connection from
        /// NewConnection instead of going through Db.CurrentDatabase, as the non-generic
        /// ExecuteScalar does.
        /// </summary>
        public T ExecuteScalar<T>(string sql, object param = null)
        {
            using (var connection = NewConnection())
                return connection.ExecuteScalar<T>(sql, param);
        }
    }
}

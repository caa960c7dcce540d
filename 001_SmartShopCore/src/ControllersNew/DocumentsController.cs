namespace SmartShop.Core.ControllersNew
{
    public class DocumentsController
    {
        #region Methods

        /// <summary>
        /// Método
        /// </summary>
        /// <param name="n1">100</param>
        /// <param name="n2">45.50</param>
        /// <param name="n3">X</param>
        /// <returns></returns>
        public double RuleOf3(double n1, double n2, double n3)
        {
            // Solves n1 : n2 = n3 : x, capped at 100; for n1 = 100, n2 = 45.50 and n3 = 50 the
            // result is 22.75. n1 = 0 gives infinity or NaN; infinity is capped to 100, while NaN
            // is returned as is.
            double value = (n3 * n2 / n1);
            return value > 100 ? 100 : value;
        }

        #endregion Methods
    }
}

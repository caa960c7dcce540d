/*
 * Fills in default values for parameters of two operations in the generated Swagger description,
 * and only where no default is already set. For GetItemTransactionV3, PrintDocument defaults to
 * false. For SAFT_Get, it sets a fixed version, a date range derived from the month before today,
 * a sales type, a transmission status and the simplified flag. The date defaults are worked out on
 * each Apply call, so they follow the server clock at the moment the document is generated.
 */
using System;
using System.Web.Http.Description;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Extensions;
using Swashbuckle.Swagger;

namespace VelvaTo.XD.Filters
{
    class AddDefaultValues : IOperationFilter
    {
        private const string _PrintDocument = "PrintDocument";
        private const string _GetItemTransactionV3 = "GetItemTransactionV3";
        private const string _SAFT_Get = "SAFT_Get";
        private const string _SAFT_Get_Version = "Version";
        private const string _SAFT_Get_Version_Value = "1.04";
        private const string _SAFT_Get_InitialDate = "InitialDate";
        private const string _SAFT_Get_FinalDate = "FinalDate";
        private const string _SAFT_Get_SaftSimplified = "SaftSimplified";
        /// <summary>
        /// This one format string serves both the InitialDate and the FinalDate defaults, so both
        /// show as year-month-day.
        /// </summary>
        private const string _SAFT_Get_FinalDate_Format = "yyyy-MM-dd";
        private const string _SAFT_Get_SaftType = "SaftType";
        private const Enums.SaftTypeEnum _SAFT_Get_SaftTypeValue = Enums.SaftTypeEnum.SalesReceived;
        private const string _SAFT_Get_TransmissionStatus = "TransmissionStatus";
        private const Enums.TransmissionStatusEnum _SAFT_Get_TransmissionStatusValue = Enums.TransmissionStatusEnum.Considered;

        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // Operations without parameters carry a null list, so the loop is skipped for them.
            if (operation.parameters != null)
            {
                foreach (var param in operation.parameters)
                {
                    // Each check requires a null default, so a default already declared on the
                    // parameter is kept and never overwritten.
                    if (operation.operationId == _GetItemTransactionV3 && param.name == _PrintDocument && param.@default == null)
                    {
                        param.@default = false;
                    }

                    if (operation.operationId == _SAFT_Get && param.name == _SAFT_Get_Version && param.@default == null)
                    {
                        param.@default = _SAFT_Get_Version_Value;
                    }

                    if (operation.operationId == _SAFT_Get && param.name == _SAFT_Get_InitialDate && param.@default == null)
                    {
                        // Takes today's date, moves it back one month, passes it through
                        // ToStartMonth and formats it as yyyy-MM-dd; FinalDate below does the same
                        // with ToEndMonth.
                        param.@default = DateTime.Now.Date.AddMonths(-1).ToStartMonth().Date.ToString(_SAFT_Get_FinalDate_Format);
                    }

                    if (operation.operationId == _SAFT_Get && param.name == _SAFT_Get_FinalDate && param.@default == null)
                    {
                        param.@default = DateTime.Now.Date.AddMonths(-1).ToEndMonth().Date.ToString(_SAFT_Get_FinalDate_Format);
                    }

                    if (operation.operationId == _SAFT_Get && param.name == _SAFT_Get_SaftType && param.@default == null)
                    {
                        // Enum ToString yields the member name, so the documented default is the
                        // text SalesReceived, not its numeric value.
                        param.@default = _SAFT_Get_SaftTypeValue.ToString();
                    }

                    if (operation.operationId == _SAFT_Get && param.name == _SAFT_Get_TransmissionStatus && param.@default == null)
                    {
                        param.@default = _SAFT_Get_TransmissionStatusValue.ToString();
                    }

                    if (operation.operationId == _SAFT_Get && param.name == _SAFT_Get_SaftSimplified && param.@default == null)
                    {
                        param.@default = true;
                    }
                }
            }
        }
    }
}

/*
 * Builds an in-memory table of ControlName and ControlValue strings in the shape passed as the
 * dbo.ControlValues table-valued parameter.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Valbeto.ReportingETL.Data
{
    public class ControlValuesTable : DataTable
    {
        public ControlValuesTable()
        {
            var controlName = new DataColumn("ControlName", typeof(string));
            var controlValue = new DataColumn("ControlValue", typeof(string));
            
            Columns.Add(controlName);
            Columns.Add(controlValue);
        }

        /// <summary>
        /// Casts each item of the non-generic sequence to BatchControl, so any other element type
        /// throws InvalidCastException. A null sequence gives an empty table.
        /// </summary>
        public ControlValuesTable(IEnumerable controlValues)
            :this()
        {
            if (controlValues != null)
            {
                foreach (BatchControl controlValue in controlValues)
                {
                    var newRow = NewRow();

                    newRow["ControlName"] = controlValue.ControlName;
                    newRow["ControlValue"] = controlValue.ControlValue;

                    Rows.Add(newRow);
                }
            }
        }
    }
}

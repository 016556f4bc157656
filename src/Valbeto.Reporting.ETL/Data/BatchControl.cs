/*
 * A mutable name/value pair for one control setting. ControlValue is null when it was read from a
 * NULL column.
 */
namespace Valbeto.ReportingETL.Data
{
    /// <summary>
    /// A ReportingControl record.
    /// </summary>
    public class BatchControl
    {
        #region Public Properties
        public string ControlName { get; set; }              
        public string ControlValue { get; set; }        
        #endregion
    }
}

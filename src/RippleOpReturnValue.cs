/*
 * Result of one operation: a status from Statuses plus message, file name, extra info and figure
 * handle strings.
 */
namespace AldaVio.ODA
{
    public class RippleOpReturnValue
    {
        public RippleOpReturnValue()
        {
        }

        public enum Statuses { OK, FAIL, NOTFOUND, RETRY, INFO, DEFER, IGNORE}
        /// <summary>
        /// Unset, this reads OK, the enum's first member and zero value.
        /// </summary>
        public Statuses ActionStatus { get; set; }
        public string Message { get; set; }
        public string FileName { get; set; }
        public string ExtraInfo { get; set; }
        public string FigureHandle { get; set; }
    }
}

namespace EasyIoT.Automation
{
    /// <summary>
    /// A compiler error, with its line counted from the first line of the script.
    /// </summary>
    public class ProgramError
    {
        public int Line { get; set; }
        public int Column { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorNumber { get; set; }
    }
}

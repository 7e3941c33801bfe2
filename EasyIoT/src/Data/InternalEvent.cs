using GenericDriver;

namespace EasyIoT.Data
{
    /// <summary>
    /// A module change on its way to the database and the automation engine.
    /// </summary>
    public class InternalEvent
    {
        public object Sender { get; set; }
        public Module Module { get; set; }
        public DriverPropertyChangedData ChangeData { get; set; }
        public ModuleParameter Parameter { get; set; }
    }
}

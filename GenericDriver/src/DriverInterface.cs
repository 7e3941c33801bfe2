using System;

namespace GenericDriver
{
    /// <summary>
    /// What the server calls on every driver it loads.
    /// </summary>
    public interface DriverInterface
    {
        string Domain { get; }

        string GetIsEnabled();

        string SetIsEnabled(string value);

        void LoadConfig();

        bool SaveConfig();

        event Action<DriverPropertyChangedData> DriverPropertyChangedEvent;
    }
}

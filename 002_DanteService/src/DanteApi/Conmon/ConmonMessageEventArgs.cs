namespace Evvofen.Dante.Service.DanteApi.Conmon;

using System;

/// <summary>
/// Provides event data for the <see cref="Conmoner.ConmonMessageReceived"/> event.
/// </summary>
internal class ConmonMessageEventArgs : EventArgs
{
    /// <summary>
    /// Name of the device this message is associated with. It is stored as given and not checked.
    /// </summary>
    public string DeviceName { get; }

    public Messages.ConmonMessage IncomingMessage { get; }

    public ConmonMessageEventArgs(string deviceName, Messages.ConmonMessage incomingMessage)
    {
        DeviceName = deviceName;
        IncomingMessage = incomingMessage;
    }
}

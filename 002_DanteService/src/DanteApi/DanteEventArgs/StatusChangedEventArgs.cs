namespace Evvofen.Dante.Service.DanteApi.DanteEventArgs;

using System;

/// <summary>
/// Provides event data for the <see cref="DanteModule.StatusChanged"/> event.
/// </summary>
public class StatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the type of status change.
    /// </summary>
    public StatusChangedType Type { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="StatusChangedEventArgs"/> class.
    /// </summary>
    /// <param name="type">The type of status change.</param>
    protected StatusChangedEventArgs(StatusChangedType type) => Type = type;

    /// <inheritdoc/>
    public override string ToString() => Type.ToString();
}

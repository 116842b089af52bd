using FireControl.Models;

namespace FireControl.ViewModels;

/// <summary>Verbindungsmodus als Auswahlwert (Anzeige + ConnectionMode).</summary>
public sealed record ModeOption(string Label, ConnectionMode Value)
{
    /// <summary>
    /// The label is returned so that a combo box or list shows the text and not the record's
    /// default string form.
    /// </summary>
    public override string ToString() => Label;
}

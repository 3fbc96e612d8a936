namespace Evdatra.CadPlugin.Host.SolidWorks.UI
{
    /// <summary>
    /// What the user picked in FirstSaveDialog.
    /// </summary>
    public enum FirstSaveChoice
    {
        Cancel,
        SaveToEvdatra,
        StandardSolidWorksSave
    }
}

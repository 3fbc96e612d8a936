namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    /// <summary>
    /// The EVDATRA identity stored in a SolidWorks document. Null ids mean the document is not
    /// registered.
    /// </summary>
    public sealed class SolidWorksIdentity
    {
        public int? ProductId { get; set; }
        public int? VariantId { get; set; }
        public string LocalUid { get; set; } = string.Empty;
        public string ConfigurationName { get; set; } = string.Empty;
    }
}

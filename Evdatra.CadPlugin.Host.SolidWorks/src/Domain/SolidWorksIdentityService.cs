/*
 * Keeps a document's product id, variant id, local uid, designation and name as text custom
 * properties. A read takes the file-level value first and falls back to the active configuration.
 * A write always goes to the file level and also to a configuration when one is named. Each public
 * write method can end with one silent save, so a caller that writes several times passes save
 * false on every call but the last. A missing property manager and a failed save are logged and
 * not thrown.
 */
using System;
using System.Globalization;
using Evdatra.CadPlugin.Host.SolidWorks.Infrastructure;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Evdatra.CadPlugin.Host.SolidWorks.Domain
{
    /// <summary>
    /// Reads and writes the EVDATRA identity and display properties in a document's custom
    /// properties. Writes always go to the file level, and also to the configuration when one is
    /// given. With save true the document is then saved silently.
    /// </summary>
    public sealed class SolidWorksIdentityService
    {
        /// <summary>
        /// These names are the keys in both the file-level and the configuration-level property
        /// sets. Changing one leaves values written under the old name unread by Read.
        /// </summary>
        public const string ProductIdProperty = "EVDATRA_PRODUCT_ID";
        public const string VariantIdProperty = "EVDATRA_VARIANT_ID";
        public const string LocalUidProperty = "EVDATRA_LOCAL_UID";
        public const string DesignationProperty = "Обозначение";
        public const string NameProperty = "Наименование";

        /// <summary>
        /// File-level values; the active configuration's value is used where the file has none.
        /// </summary>
        public SolidWorksIdentity Read(ModelDoc2 model)
        {
            // The active configuration is read once and serves as the fallback for all three
            // properties and as ConfigurationName.
            string configuration = GetActiveConfigurationName(model);
            return new SolidWorksIdentity
            {
                ProductId = ParseId(ReadProperty(model, configuration, ProductIdProperty)),
                VariantId = ParseId(ReadProperty(model, configuration, VariantIdProperty)),
                LocalUid = ReadProperty(model, configuration, LocalUidProperty),
                ConfigurationName = configuration
            };
        }

        /// <summary>
        /// Passes no configuration, so a generated uid is written to the file level only.
        /// </summary>
        public SolidWorksIdentity EnsureLocalUid(ModelDoc2 model, bool save)
        {
            return EnsureLocalUid(model, null, save);
        }

        /// <summary>
        /// Gives the document a new LocalUid when it has none; an existing one is kept.
        /// </summary>
        public SolidWorksIdentity EnsureLocalUid(ModelDoc2 model, string configuration, bool save)
        {
            SolidWorksIdentity identity = Read(model);
            // A whitespace-only uid counts as missing and is replaced.
            if (!string.IsNullOrWhiteSpace(identity.LocalUid))
            {
                return identity;
            }

            // The "D" format is the hyphenated 36-character GUID form.
            identity.LocalUid = Guid.NewGuid().ToString("D");
            WriteProperty(model, configuration, LocalUidProperty, identity.LocalUid);
            SaveIfRequested(model, save);
            return identity;
        }

        /// <summary>
        /// Passes no configuration, so the ids are written to the file level only.
        /// </summary>
        public void WriteCanonicalIdentity(ModelDoc2 model, int productId, int? variantId, string localUid, bool save)
        {
            WriteCanonicalIdentity(model, productId, variantId, localUid, null, save);
        }

        /// <summary>
        /// A blank localUid leaves the stored one as it is; a missing or non-positive variant is
        /// stored empty.
        /// </summary>
        public void WriteCanonicalIdentity(ModelDoc2 model, int productId, int? variantId, string localUid, string configuration, bool save)
        {
            WriteProperty(model, configuration, ProductIdProperty, productId.ToString(CultureInfo.InvariantCulture));
            // A null variantId makes the comparison false, so null, 0 and -3 are all stored as an
            // empty string. This clears any earlier variant id.
            WriteProperty(model, configuration, VariantIdProperty, variantId > 0 ? variantId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            if (!string.IsNullOrWhiteSpace(localUid))
            {
                WriteProperty(model, configuration, LocalUidProperty, localUid.Trim());
            }

            SaveIfRequested(model, save);
        }

        /// <summary>
        /// Writes the designation and name the server assigned; blank values are not written.
        /// </summary>
        public void WriteCadDisplayProperties(ModelDoc2 model, string code, string productName, string configuration, bool save)
        {
            if (!string.IsNullOrWhiteSpace(code))
            {
                WriteProperty(model, configuration, DesignationProperty, code.Trim());
            }

            if (!string.IsNullOrWhiteSpace(productName))
            {
                WriteProperty(model, configuration, NameProperty, productName.Trim());
            }

            SaveIfRequested(model, save);
        }

        /// <summary>
        /// Empty for a document without configurations, such as a drawing.
        /// </summary>
        public string GetActiveConfigurationName(ModelDoc2 model)
        {
            // A null model, or an active configuration that does not cast to Configuration, also
            // gives an empty string.
            return (model?.GetActiveConfiguration() as Configuration)?.Name ?? string.Empty;
        }

        public string ReadCadDesignation(ModelDoc2 model)
        {
            return ReadProperty(model, GetActiveConfigurationName(model), DesignationProperty);
        }

        private static string ReadProperty(ModelDoc2 model, string configuration, string name)
        {
            // The file level is read by passing an empty configuration name to the property
            // manager.
            string value = ReadPropertyAt(model, string.Empty, name);
            // The configuration is consulted only when the file-level value is empty. For example,
            // file "" with configuration "Default" holding "15" yields "15", while file "12"
            // yields "12" without reading the configuration.
            return value.Length > 0 || string.IsNullOrEmpty(configuration) ? value : ReadPropertyAt(model, configuration, name);
        }

        private static string ReadPropertyAt(ModelDoc2 model, string configuration, string name)
        {
            CustomPropertyManager manager = model?.Extension?.get_CustomPropertyManager(configuration);
            if (manager == null)
            {
                return string.Empty;
            }

            // The resolved value is preferred so that a property holding an expression yields its
            // evaluated text. The raw value is used when nothing was resolved.
            manager.Get6(name, false, out string value, out string resolved, out bool wasResolved, out bool linked);
            return (string.IsNullOrWhiteSpace(resolved) ? value : resolved)?.Trim() ?? string.Empty;
        }

        private static void WriteProperty(ModelDoc2 model, string configuration, string name, string value)
        {
            // The file-level write comes first and always happens. The configuration copy is added
            // only for a non-blank configuration name.
            WritePropertyAt(model, string.Empty, name, value);
            if (!string.IsNullOrWhiteSpace(configuration))
            {
                WritePropertyAt(model, configuration, name, value);
            }
        }

        private static void WritePropertyAt(ModelDoc2 model, string configuration, string name, string value)
        {
            // An empty configuration name selects the file-level manager. A null result means the
            // named configuration does not exist, so the write is skipped and logged.
            CustomPropertyManager manager = model.Extension.get_CustomPropertyManager(configuration);
            if (manager == null)
            {
                AddinLogger.Log("Custom property not written, configuration not found: " + configuration + " " + name);
                return;
            }

            // The replace option overwrites an existing property of the same name instead of
            // adding a second one.
            manager.Add3(name, (int)swCustomInfoType_e.swCustomInfoText, value, (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }

        private static void SaveIfRequested(ModelDoc2 model, bool save)
        {
            if (!save)
            {
                return;
            }

            int errors = 0;
            int warnings = 0;
            // Both a false return and a nonzero error code are treated as failure. The failure is
            // only logged, so callers carry on as if the save had worked.
            if (!model.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings) || errors != 0)
            {
                AddinLogger.Log("Identity save failed: " + model.GetPathName() + " errors=" + errors + " warnings=" + warnings);
            }
        }

        private static int? ParseId(string value)
        {
            // Invariant parsing accepts a leading sign, so "-5" gives -5; callers check for a
            // positive id. An empty or non-numeric value gives null.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : (int?)null;
        }
    }
}

// Stand-in for SolidWorks: the document files. A document is a UTF-8 text file, INI-like:
//   [document]             active-configuration = Default
//   [properties]           file-level custom properties, "Name = value" a line
//   [configuration NAME]   one section per configuration, with its custom properties
//   [component]            one section per component: path (relative to the file's folder, or
//                          absolute), configuration, suppressed, hidden (true/false), name (optional)
// Values are single lines. Unknown lines are ignored, so any file opens (as an empty document).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolidWorks.StandIn;

public sealed class PropertyEntry
{
    public string Name { get; set; }
    public string Value { get; set; }
}

public sealed class ConfigurationEntry
{
    public string Name { get; set; }
    public List<PropertyEntry> Properties { get; } = new List<PropertyEntry>();
}

// Path is absolute in memory. Document is set for an untitled document added as a component.
public sealed class ComponentEntry
{
    public string Path { get; set; }
    public string Configuration { get; set; } = string.Empty;
    public bool Suppressed { get; set; }
    public bool Hidden { get; set; }
    public string Name { get; set; } = string.Empty;
    internal StandInDocument Document { get; set; }
    internal string CurrentPath => string.IsNullOrEmpty(Document?.PathName) ? Path : Document.PathName;
}

public sealed class DocumentFile
{
    public string ActiveConfiguration { get; set; } = string.Empty;
    public List<PropertyEntry> Properties { get; } = new List<PropertyEntry>();
    public List<ConfigurationEntry> Configurations { get; } = new List<ConfigurationEntry>();
    public List<ComponentEntry> Components { get; } = new List<ComponentEntry>();

    public static DocumentFile Read(string path)
    {
        var file = new DocumentFile();
        string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        string section = string.Empty;
        List<PropertyEntry> props = null;
        ComponentEntry component = null;
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                props = section == "properties" ? file.Properties : null;
                component = section == "component" ? new ComponentEntry() : null;
                if (component != null)
                {
                    file.Components.Add(component);
                }
                else if (section.StartsWith("configuration "))
                {
                    var configuration = new ConfigurationEntry { Name = section.Substring(14).Trim() };
                    file.Configurations.Add(configuration);
                    props = configuration.Properties;
                }
            }
            else if (eq > 0 && !line.StartsWith(";"))
            {
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (props != null)
                {
                    props.Add(new PropertyEntry { Name = key, Value = value });
                }
                else if (component != null)
                {
                    bool flag = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    component.Path = key == "path" ? ResolvePath(folder, value) : component.Path;
                    component.Configuration = key == "configuration" ? value : component.Configuration;
                    component.Suppressed = key == "suppressed" ? flag : component.Suppressed;
                    component.Hidden = key == "hidden" ? flag : component.Hidden;
                    component.Name = key == "name" ? value : component.Name;
                }
                else if (section == "document" && key == "active-configuration")
                {
                    file.ActiveConfiguration = value;
                }
            }
        }

        file.Components.RemoveAll(c => string.IsNullOrEmpty(c.Path));
        return file;
    }

    // Component paths below the file's folder are written relative to it.
    public void Write(string path)
    {
        string prefix = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)).TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
        var sb = new StringBuilder("; SolidWorks stand-in document\n[document]\nactive-configuration = " + Escape(ActiveConfiguration) + "\n\n[properties]\n");
        AppendProperties(sb, Properties);
        foreach (ConfigurationEntry configuration in Configurations)
        {
            sb.Append("\n[configuration ").Append(configuration.Name).Append("]\n");
            AppendProperties(sb, configuration.Properties);
        }

        foreach (ComponentEntry c in Components)
        {
            string stored = c.CurrentPath ?? string.Empty;
            stored = stored.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? stored.Substring(prefix.Length) : stored;
            sb.Append("\n[component]\npath = ").Append(Escape(stored)).Append("\nconfiguration = ").Append(Escape(c.Configuration))
                .Append("\nsuppressed = ").Append(c.Suppressed ? "true" : "false").Append("\nhidden = ").Append(c.Hidden ? "true" : "false").Append("\n");
            if (!string.IsNullOrEmpty(c.Name))
            {
                sb.Append("name = ").Append(Escape(c.Name)).Append("\n");
            }
        }

        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    public static string ResolvePath(string folder, string stored)
    {
        stored = System.IO.Path.DirectorySeparatorChar == '/' ? stored.Replace('\\', '/') : stored;
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, stored));
    }

    private static void AppendProperties(StringBuilder sb, List<PropertyEntry> props)
    {
        foreach (PropertyEntry p in props)
        {
            sb.Append(p.Name).Append(" = ").Append(Escape(p.Value)).Append("\n");
        }
    }

    private static string Escape(string value)
    {
        return (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", " ");
    }
}

/*
 * Reads device configuration files in XML or JSON into categories of selectable entries for
 * display, and writes the entries the user selected back out in the same format. GetConfigEntries
 * tells categorised XML from flat XML by the names of the root's children. It keeps each item's
 * raw value elements or tokens on the entry so that BuildConfigFile can copy them back unchanged.
 * Items whose IDs (XML) or names (JSON) appear in the two exclusion lists from settings are marked
 * not selectable.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PelneTor.Discover.ViewModels.Operations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet;
using Settings = PelneTor.Discover.Properties.Settings;

namespace PelneTor.Discover.Repositories
{
    public class IpxConfigFileParser : IConfigFileParser
    {
        /// <summary>
        /// Comma-separated ID list from settings, with blanks around each ID trimmed and each ID
        /// parsed as an integer; it is built once when the class is first used.
        /// </summary>
        private static readonly int[] XmlExcludedItems = Settings.Default.IpxExcludedXmlIds.Trim().Split(',').Select(s => s.Trim()).Select(int.Parse).ToArray();
        private static readonly string[] JsonExcludedItems = Settings.Default.IpxExcludedConfigItems.Trim().Split(',').Select(s=> s.Trim()).ToArray();

        /// <summary>
        /// Uses yield return, so nothing is parsed until the result is enumerated; a parse error
        /// surfaces then, and each new enumeration parses the text again.
        /// </summary>
        public IEnumerable<ConfigCategoryViewModel> GetConfigEntries(
            string fileType, string configFileContents)
        {
            if(fileType?.ToLower() == ".xml")
            {
                XElement ipConfigFile = XElement.Parse(configFileContents);
                var allItems = ipConfigFile.Elements().ToList();
                // One non-ConfigItem child is enough to treat the file as categorised; in that
                // case even a top-level ConfigItem becomes its own category named "ConfigItem",
                // usually with no entries.
                if (allItems.Any(e => e.Name.LocalName != "ConfigItem"))
                {
                    foreach (XElement category in allItems)
                    {
                        ConfigCategoryViewModel ipxCategory = new ConfigCategoryViewModel { Category = category.Name.LocalName };
                        foreach (XElement configItem in category.Elements("ConfigItem"))
                        {
                            string id = configItem.Attribute("ID")?.Value;
                            string name = configItem.Element("Name")?.Value;
                            string value = configItem.Element("Value")?.Value;
                            // Every child except Name (Value and any siblings) is kept so
                            // BuildConfigFile can add the same elements back verbatim.
                            var valueElements = configItem.Elements().Where(e => e.Name.LocalName != "Name").ToList();
                            // Categorised items need only a name; the ID and Value may be missing
                            // here, unlike in flat files.
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                ipxCategory.Entries.Add(new ConfigEntryViewModel
                                {
                                    Id = id,
                                    Description = name,
                                    Value = value,
                                    IsSelected = false,
                                    ValueElements = valueElements,
                                    Selectable = XmlExcludedItems.All(i => i.ToString() != id)
                                });
                            }
                        }

                        yield return ipxCategory;
                    }
                }
                else
                {
                    //flat xml file
                    //no categories, just items
                    var category = new ConfigCategoryViewModel{Category = "General"};
                    foreach (XElement configItem in ipConfigFile.Elements("ConfigItem"))
                    {
                        string id = configItem.Attribute("ID")?.Value;
                        string name = configItem.Element("Name")?.Value;
                        string value = configItem.Element("Value")?.Value;
                        var valueElements = configItem.Elements().Where(e => e.Name.LocalName != "Name").ToList();

                        var entries = new List<ConfigEntryViewModel>();
                        // Flat items are kept only when the ID and name are both non-blank and a
                        // Value element exists.
                        if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name) &&
                            value != null)
                        {
                            entries.Add(new ConfigEntryViewModel
                            {
                                Description = name,
                                Id = id,
                                IsSelected = false,
                                Value = value,
                                ValueElements = valueElements,
                                Selectable = XmlExcludedItems.All(i => i.ToString() != id)
                            });
                        }

                        category.Entries.AddRange(entries);
                    }

                    // A flat file with no usable items yields no category at all.
                    if (category.Entries.Any())
                    {
                        yield return category;
                    }
                }
            }
            else if (fileType?.ToLower() == ".json")
            {
                JObject ipConfigFile = JObject.Parse(configFileContents);
                var categoryProperties = ipConfigFile.Properties().ToList();
                foreach (var category in categoryProperties)
                {
                    ConfigCategoryViewModel ipxCategory = new ConfigCategoryViewModel { Category = category.Name };
                    // Each category's value is walked as a set of properties, one per config item,
                    // and each child is cast to JProperty.
                    foreach (var property in category.Value)
                    {
                        var configItem = (JProperty)property;
                        string name = configItem.Name;
                        var value = configItem.Value;
                        // A property's only child is its value token; BuildConfigFile reaches the
                        // property again through that token's Parent.
                        var valueElements = configItem.Children().ToList();
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            ipxCategory.Entries.Add(new ConfigEntryViewModel
                            {
                                Id = 0.ToString(),
                                Description = name,
                                Value = value.ToString(),
                                IsSelected = false,
                                JsonValueElements = valueElements,
                                Selectable = JsonExcludedItems.All(i => i != name)
                            });
                        }
                    }
                    yield return ipxCategory;
                }
            }
        }

        public string BuildConfigFile(string fileType,
            IEnumerable<ConfigCategoryViewModel> configEntries)
        {
            if (string.Equals(fileType, ".xml", System.StringComparison.OrdinalIgnoreCase))
            {
                XElement ipConfigFile = new XElement("IPModuleConfiguration");
                foreach (var category in configEntries)
                {
                    // XML element names cannot contain spaces, so "Audio Routing" becomes
                    // "AudioRouting".
                    XElement categoryElement = new XElement(category.Category.Replace(" ", string.Empty));
                    foreach (var configItem in category.Entries.Where(e => e.IsSelected))
                    {
                        XElement configItemElement = new XElement("ConfigItem");
                        configItemElement.Add(new XAttribute("ID", configItem.Id));
                        configItemElement.Add(new XElement("Name", configItem.Description));
                        // Entries read from XML carry their original value elements; the single
                        // Value element is written only when those are absent.
                        if (configItem.ValueElements != null)
                        {
                            foreach (XElement valueElement in configItem.ValueElements)
                            {
                                configItemElement.Add(valueElement);
                            }
                        }
                        else
                        {
                            configItemElement.Add(new XElement("Value", configItem.Value));
                        }
                        categoryElement.Add(configItemElement);
                    }
                    // Each category element is added even when it has no selected items.
                    ipConfigFile.Add(categoryElement);
                }
                return ipConfigFile.ToString();
            }

            if (string.Equals(fileType, ".json", System.StringComparison.OrdinalIgnoreCase))
            {
                JObject ipConfigFile = new JObject();
                foreach (var category in configEntries)
                {
                    // Unlike XML output, categories with nothing selected are left out.
                    if (category.SelectionCount > 0)
                    {
                        var categoryEntry = new JObject();
                        foreach (var configItem in category.Entries.Where(e => e.IsSelected))
                        {
                            // Adds the item's original property, found as the parent of its value
                            // token, so the name and value are written as they were read.
                            categoryEntry.Add(configItem.JsonValueElements?[0].Parent);
                        }
                        ipConfigFile.Add(new JProperty(category.Category, categoryEntry));
                    }
                }
                return JsonConvert.SerializeObject(ipConfigFile);
            }

            // Any type other than .xml or .json, compared without case, gives an empty string.
            return "";
        }
    }
}

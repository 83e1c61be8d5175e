/*
 * Holds one device as a flat row of strings for CSV export or import through CsvHelper, with one
 * property per column. Every field is nullable text, so values such as uptime, group number or
 * version are kept exactly as written rather than parsed.
 */
using CsvHelper.Configuration.Attributes;

namespace PelneTor.Discover.ViewModels;

public class DeviceCsvEntry
{
    public DeviceCsvEntry(string type, string ip, string netmask, string macAddress, string version, string description,
        string location, string hostname, string uptime, string kernelVersion, string groupNumber, string micNumber,
        string model, string danteName)
    {
        Type = type;
        IP = ip;
        Netmask = netmask;
        MacAddress = macAddress;
        Version = version;
        Description = description;
        Location = location;
        Hostname = hostname;
        Uptime = uptime;
        KernelVersion = kernelVersion;
        GroupNumber = groupNumber;
        MicNumber = micNumber;
        Model = model;
        DanteName = danteName;
    }

    /// <summary>
    /// Allows an empty record to be created and filled property by property afterwards; the other
    /// constructor sets all fourteen properties at once.
    /// </summary>
    public DeviceCsvEntry()
    {
    }

    public string? Type { get; set; }
    public string? IP { get; set; }
    public string? Netmask { get; set; }
    public string? MacAddress { get; set; }
    public string? Version { get; set; }
    public string? Description { get; set; }
    public string? Location { get; set; }
    public string? Hostname { get; set; }
    public string? Uptime { get; set; }
    public string? KernelVersion { get; set; }
    public string? GroupNumber { get; set; }
    public string? MicNumber { get; set; }
    public string? Model { get; set; }
    public string? DanteName { get; set; }
}

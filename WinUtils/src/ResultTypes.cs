/*
 * Plain data holders that WinUtils' device, driver and hardware queries fill and return. Every
 * property is a settable nullable string, except one bool. There is no validation, so any field
 * can be null when the source row lacked that value.
 */
namespace WinUtils
{
    /// <summary>
    /// One Win32_PnPEntity row, as GetHWID and its variants fill it.
    /// </summary>
    public class HWIDInfo
    {
        /// <summary>
        /// HardwareId and DeviceId are kept as the raw text of the row; nothing here parses or
        /// normalises them.
        /// </summary>
        public string? HardwareId { get; set; }
        public string? DeviceId { get; set; }
        public string? InstanceId { get; set; }
        public string? Name { get; set; }
        public string? Class { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// A ComputerIds entry of HardwareConfig\Current with that machine's SMBIOS fields.
    /// </summary>
    public class CHIDInfo
    {
        public string? SystemManufacturer { get; set; }
        public string? SystemFamily { get; set; }
        /// <summary>
        /// CHID is stored as read from the entry, next to the SMBIOS fields that belong to the same
        /// machine.
        /// </summary>
        public string? CHID { get; set; }
        public string? BaseBoardProduct { get; set; }
        public string? SystemSKU { get; set; }
    }

    /// <summary>
    /// Pairs a hardware ID with an SSID and a name. Found is a plain bool, so it stays false unless
    /// the filler sets it.
    /// </summary>
    public class THXAPOSupportInfo
    {
        public string? HardwareId { get; set; }
        public string? SSID { get; set; }
        public bool Found { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>
    /// One block of pnputil /enum-drivers output.
    /// </summary>
    public class EnumDriverItem
    {
        public string? PublishedName { get; set; }
        public string? OriginalName { get; set; }
        public string? ProviderName { get; set; }
        public string? ClassName { get; set; }
        public string? ClassGuid { get; set; }
        public string? DriverVersion { get; set; }
        public string? SignerName { get; set; }
    }

    /// <summary>
    /// Joins a device's identifiers with its published and original INF names. In the results of
    /// EnumDORVETRODevices, DeviceID holds the search text (for example "PID_0527"), not the
    /// device's own ID.
    /// </summary>
    public class DeviceItem
    {
        public string? Name { get; set; }
        public string? DeviceID { get; set; }
        public string? InstanceID { get; set; }
        public string? PublishedName { get; set; }
        public string? OriginalName { get; set; }
    }

    /// <summary>
    /// One Win32_PnPSignedDriver row.
    /// </summary>
    public class PnpSignedDriverInfo
    {
        public string? ClassGuid { get; set; }
        public string? CompatID { get; set; }
        public string? Description { get; set; }
        public string? DeviceClass { get; set; }
        public string? DeviceID { get; set; }
        public string? DeviceName { get; set; }
        /// <summary>
        /// The date is kept as text, with no parsing or culture conversion.
        /// </summary>
        public string? DriverDate { get; set; }
        public string? DriverName { get; set; }
        public string? DriverProviderName { get; set; }
        public string? DriverVersion { get; set; }
        public string? FriendlyName { get; set; }
        public string? HardWareID { get; set; }
        public string? InfName { get; set; }
        public string? Manufacturer { get; set; }
        public string? Signer { get; set; }
    }
}

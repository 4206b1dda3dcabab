/*
 * Stand-in for the device-management server's model classes (the server is a host that can't be
 * had here): plain holders of what the contracts name.
 */
using System.Collections.Generic;
using QuaveVio.DeviceManagement.Contracts;

namespace QuaveVio.DeviceManagement.Model
{
    public class DeviceAction : IDeviceAction
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool SupportsAsynchronous { get; set; }
    }

    public class PropertyOption : IPropertyOption
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class PropertyDefinition : IPropertyDefinition
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Required { get; set; }
        public bool Enabled { get; set; }
        public bool HasChangeEvent { get; set; }
        public ScopeType Scope { get; set; }
        public DataType DataType { get; set; }
        public UIHintType UIHint { get; set; }
        public string DefaultValue { get; set; }
        public List<IPropertyOption> SelectOptions { get; set; }
    }

    public class ApplicationProfileType : IApplicationProfileType
    {
        public string Name { get; set; }
        public IEnumerable<IPropertyDefinition> Properties { get; set; }
    }

    public class Property : IProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public IPropertyDefinition Definition { get; set; }
        public bool Hidden { get; set; }
    }

    public class ApplicationProfile : IApplicationProfile
    {
        public IEnumerable<IProperty> Properties { get; set; }
    }

    public class Device : IDevice
    {
        public int Id { get; set; }
        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public IEnumerable<IProperty> Properties { get; set; }
    }

    public class DeviceStatus : IDeviceStatus
    {
        private readonly Dictionary<string, string> additionalInformation = new Dictionary<string, string>();

        public int Code { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
        public Dictionary<string, string> AdditionalInformation { get { return additionalInformation; } }
    }

    public class DeviceActionResult : IDeviceActionResult
    {
        public int DeviceId { get; set; }
        public bool Success { get; set; }
        public int Code { get; set; }
        public List<IProperty> UpdatedProperties { get; set; }
    }

    public class FolderItem : IFolderItem
    {
        public string FullPath { get; set; }
        public bool IsFolder { get; set; }
        public string Group { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }
}

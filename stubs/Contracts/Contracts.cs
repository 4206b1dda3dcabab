/*
 * Stand-in for the device-management server's contracts (the server is a host that can't be had
 * here): the interfaces and enums a device plug-in implements and is handed, called members only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveVio.Framework.Contracts;

namespace QuaveVio.DeviceManagement.Contracts
{
    public enum ScopeType { Device, DeviceGroup }

    public enum DataType { String, Boolean, Number }

    public enum UIHintType { None, MultiLineText, IPAddress }

    public enum PropertyMergeOptions { NewValueAlways }

    public interface IPlugin
    {
        string Name { get; set; }
        IAppLog Logger { get; set; }
        void Initialization();
    }

    public interface IDeviceType
    {
        IEnumerable<IDeviceAction> Actions { get; set; }
        IEnumerable<IPropertyDefinition> Properties { get; set; }
        IApplicationProfileType ApplicationDefinition { get; set; }
        IDeviceStatus GetStatus(IDevice device);
        IDeviceActionResult PerformAction(IDeviceAction actionId, IDevice device, IApplicationProfile applicationProfile, Action<int, string> progressUpdateCallback);
    }

    public interface IHavePropertyChangeEvents
    {
        List<IProperty> OnDevicePropertyChange(IDevice device, IApplicationProfile appProfile, string changedProperty);
        List<IProperty> OnDeviceGroupPropertyChange(IDeviceGroup deviceGroup, IApplicationProfile appProfile, string changedProperty);
        List<IProperty> OnApplicationProfilePropertyChange(IApplicationProfile appProfile, string changedProperty);
        List<IProperty> OnBeforeValidateDeviceProperties(IDevice device, IApplicationProfile appProfile);
        List<IProperty> OnBeforeValidateDeviceGroupProperties(IDeviceGroup deviceGroup, IApplicationProfile appProfile);
        List<IProperty> OnBeforeValidateApplicationProfileProperties(IApplicationProfile appProfile);
        List<IProperty> OnEditDevice(IDevice device, IApplicationProfile appProfile);
        List<IProperty> OnEditDeviceGroup(IDeviceGroup deviceGroup, IApplicationProfile appProfile);
        List<IProperty> OnEditApplicationProfile(IApplicationProfile appProfile);
    }

    public interface IHaveFileManagementEvents
    {
        string AllowedExtensions { get; }
        long MaximumFileSize { get; }
        List<IFolderItem> ProcessFolderItems(List<IFolderItem> items);
        List<IPropertyDefinition> ProcessPropertyDefinitions(List<IFolderItem> items, List<IPropertyDefinition> propertyDefinitions);
        void OnBeforeDeleteFolderItem(IFolderItem item);
        void OnAfterUploadFolderItem(IFolderItem item);
        void OnBeforeRenameFolderItem(IFolderItem item, string newName);
    }

    public interface IDeviceAction
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        bool SupportsAsynchronous { get; set; }
    }

    public interface IPropertyOption
    {
        string Name { get; set; }
        string DisplayName { get; set; }
    }

    public interface IPropertyDefinition
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        bool Required { get; set; }
        bool Enabled { get; set; }
        bool HasChangeEvent { get; set; }
        ScopeType Scope { get; set; }
        DataType DataType { get; set; }
        UIHintType UIHint { get; set; }
        string DefaultValue { get; set; }
        List<IPropertyOption> SelectOptions { get; set; }
    }

    public interface IApplicationProfileType
    {
        string Name { get; set; }
        IEnumerable<IPropertyDefinition> Properties { get; set; }
    }

    public interface IProperty
    {
        string Name { get; set; }
        string Value { get; set; }
        IPropertyDefinition Definition { get; set; }
        bool Hidden { get; set; }
    }

    public interface IApplicationProfile
    {
        IEnumerable<IProperty> Properties { get; }
    }

    public interface IDevice
    {
        int Id { get; }
        string Address { get; }
        string Username { get; }
        string Password { get; }
        IEnumerable<IProperty> Properties { get; }
    }

    public interface IDeviceGroup
    {
        IEnumerable<IProperty> Properties { get; }
    }

    public interface IDeviceStatus
    {
        int Code { get; set; }
        string Message { get; set; }
        bool Success { get; set; }
        Dictionary<string, string> AdditionalInformation { get; }
    }

    public interface IDeviceActionResult
    {
        int DeviceId { get; set; }
        bool Success { get; set; }
        int Code { get; set; }
        List<IProperty> UpdatedProperties { get; set; }
    }

    public interface IFolderItem
    {
        string FullPath { get; }
        bool IsFolder { get; }
        string Group { get; set; }
        Dictionary<string, string> Metadata { get; set; }
    }

    public static class PropertyExtensions
    {
        /// <summary>Joins two property lists by name; with NewValueAlways a name in both keeps the new value.</summary>
        public static List<IProperty> MergeProperties(this IEnumerable<IProperty> properties, IEnumerable<IProperty> newProperties, PropertyMergeOptions options)
        {
            var merged = properties.ToList();
            foreach (var property in newProperties)
            {
                merged.RemoveAll(p => p.Name == property.Name);
                merged.Add(property);
            }

            return merged;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace InstallerHelper
{
    /// <summary>
    /// Dual COM interface: clients may bind late through IDispatch by these DispIds or early
    /// through the vtable by member order. The Guid, the DispIds and the order of members must
    /// therefore stay fixed. get_Property and set_Property share DispId 3. Strings cross the COM
    /// boundary as BSTR by default.
    /// </summary>
    [Guid("BAFAEAED-08C6-4679-B94E-487A4D89DE63")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    public interface ISuiteExtension
    {
        /// <summary>
        /// Read an attribute of the MSI-file
        /// </summary>
        /// <param name="bstrName">name of attribute to read</param>
        /// <returns>value of the attribute</returns>
        [DispId(1)]
        string get_Attribute(string bstrName);

        /// <summary>
        /// Write something to the log-file using Logger
        /// </summary>
        /// <param name="bstr">Message to be logged</param>
        [DispId(2)]
        void LogInfo(string bstr);

        /// <summary>
        /// Read a property of the installer.
        /// </summary>
        /// <param name="bstrName">name of the property to read</param>
        /// <returns>value of the property</returns>
        [DispId(3)]
        string get_Property(string bstrName);

        /// <summary>
        /// Write property to the installer.
        /// </summary>
        /// <param name="bstrName">name of the property to write</param>
        /// <param name="bstrValue">value of the property to write</param>
        [DispId(3)]
        void set_Property(string bstrName, string bstrValue);

        /// <summary>
        /// format a string containing property-names to their values.
        /// </summary>
        /// <param name="bstrValue">string having %placeholders% included</param>
        /// <returns>formatted string, i.e. input with resolved placeholders for property-values.</returns>
        [DispId(4)]
        string FormatProperty(string bstrValue);

        /// <summary>
        /// Resolve a string via its language-dependent resource-id.
        /// </summary>
        /// <param name="bstrStringId">language-dependent resource-id</param>
        /// <returns>the string that was identified by its resource-id for the actual language of the installer</returns>
        [DispId(5)]
        string ResolveString(string bstrStringId);
    }
}

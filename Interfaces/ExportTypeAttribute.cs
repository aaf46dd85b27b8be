using System;

namespace LordeVan.XStream.Interfaces
{
    /// <summary>
    /// The logical export type (ActionTypes value) of a plugin class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ExportTypeAttribute : Attribute
    {
        public ExportTypeAttribute(int exportType)
        {
            ExportType = exportType;
        }

        public int ExportType { get; }
    }
}

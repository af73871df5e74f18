// Stand-in for Autodesk.Revit.Attributes of Revit's RevitAPI.dll: Revit is a host that can't be had here.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>Revit's application object; the commands only import its namespace.</summary>
    public class Application
    {
    }
}

// Stand-in for Autodesk.Revit.Attributes (Revit 2024+ RevitAPI.dll): the transaction mode a
// command class declares; the host reads it before running the command.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

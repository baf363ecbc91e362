using System;
using System.Linq;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin.CirrusData
{
    public enum FieldDataType
    {
        None,
        Text,
        TextPhone,
        TextEmail,
        TextUrl,
        Date,
        PickList,
        LookupRelationship,
        LookupMultiRelationships,
        File,
        Photo,
        Lookup,
        Reference,
        Unsupported,
        Unknown
    }

    /// <summary>A TelraLin object as Describe lists it; kept in the remoteinfo cache.</summary>
    public struct ObjectDescriptor : IEquatable<ObjectDescriptor>
    {
        public string ApiName { get; set; }
        public string Label { get; set; }
        /// <summary>Null until the object's fields are described.</summary>
        public FieldDescriptor[] Fields { get; set; }

        public bool Equals(ObjectDescriptor other)
        {
            return ApiName == other.ApiName && Label == other.Label && Utils.AreSame(Fields, other.Fields);
        }

        public override string ToString()
        {
            return Label ?? ApiName;
        }
    }

    /// <summary>One field of a TelraLin object.</summary>
    public struct FieldDescriptor : IFieldDescriptor, IEquatable<FieldDescriptor>
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public FieldDataType DataType { get; set; }
        /// <summary>The data type as the server names it.</summary>
        public string OriginalDataType { get; set; }
        public bool IsEditable { get; set; }
        public bool IsRequired { get; set; }
        public bool IsUnique { get; set; }
        public bool IsFormula { get; set; }
        public bool IsDeleted { get; set; }
        public int Length { get; set; }
        /// <summary>Comma-separated names of the objects a lookup field points to.</summary>
        public string RelatedObjectTypes { get; set; }

        public string Caption => Label;

        /// <summary>A unique, editable text field can name a record, e.g. an account's name.</summary>
        public bool CanBeSyncName => IsUnique && IsEditable && DataType == FieldDataType.Text;

        public bool IsRelatedTo(string objectName)
        {
            return (DataType == FieldDataType.LookupRelationship || DataType == FieldDataType.LookupMultiRelationships)
                && (RelatedObjectTypes ?? "").Split(',').Any(t => string.Equals(t.Trim(), objectName, StringComparison.OrdinalIgnoreCase));
        }

        public bool Equals(FieldDescriptor other)
        {
            return Name == other.Name && Label == other.Label && DataType == other.DataType
                && OriginalDataType == other.OriginalDataType && IsEditable == other.IsEditable
                && IsRequired == other.IsRequired && IsUnique == other.IsUnique && IsFormula == other.IsFormula
                && IsDeleted == other.IsDeleted && Length == other.Length && RelatedObjectTypes == other.RelatedObjectTypes;
        }
    }
}

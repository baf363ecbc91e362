/*
 * Defines the data shapes used during sync: event and contact entities, update-response variants
 * of them, value types describing field and address mappings, and a pairing of an API entity with
 * its Outlook entity. The entity properties carry display-name, category and remote-field
 * attributes. The mapping structs compare by value and can be cloned, so a copy can be edited
 * without touching the original. None of these types is exposed to COM.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TelraLin.OutlookPlugin.SyncServices
{
  /// <summary>
  /// Reuses the full ContactData shape for the result of an update, adding whether it succeeded and
  /// the error text.
  /// </summary>
  [ComVisible(false)]
  public class ContactDataUpdateResponse : ContactData, IUpdateResponse
  {
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
  }

  [ComVisible(false)]
  public class EventDataUpdateResponse : EventData, IUpdateResponse
  {
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
  }

  [ComVisible(false)]
  public struct MapObjectData : IEquatable<MapObjectData>
  {
    public string MapObjectId { get; set; }
    public FieldMatch[] KeyFields { get; set; }
    public FieldMatch[] DataFields { get; set; }

    /// <summary>
    /// Equality needs the same map id and key and data field arrays that Utils.AreSame accepts as
    /// matching.
    /// </summary>
    public bool Equals(MapObjectData other)
    {
      return
        MapObjectId == other.MapObjectId &&
        Utils.AreSame(KeyFields, other.KeyFields) &&
        Utils.AreSame(DataFields, other.DataFields);
    }

    /// <summary>
    /// MemberwiseClone alone would leave both copies sharing the same two arrays, so each array is
    /// replaced with the result of Utils.Clone.
    /// </summary>
    public MapObjectData Clone()
    {
      var copy = (MapObjectData)MemberwiseClone();
      copy.KeyFields = Utils.Clone(KeyFields);
      copy.DataFields = Utils.Clone(DataFields);
      return copy;
    }
  }

  [ComVisible(false)]
  public struct MapAddressData : IEquatable<MapAddressData>
  {
    public MapAddressType MapAddressType { get; set; }
    public string StreetField { get; set; }
    public string CityField { get; set; }
    public string StateField { get; set; }
    public string PostalCodeField { get; set; }
    public string CountryField { get; set; }
    public string POBoxField { get; set; }

    /// <summary>
    /// Unlike MapObjectData, there are no arrays to replace, so the memberwise copy is returned as
    /// is.
    /// </summary>
    public MapAddressData Clone()
    {
      return (MapAddressData)MemberwiseClone();
    }

    /// <summary>
    /// Strings are compared with ==, which is ordinal, so a change only in letter case still counts
    /// as different.
    /// </summary>
    public bool Equals(MapAddressData other)
    {
      return
        MapAddressType == other.MapAddressType &&
        StreetField == other.StreetField &&
        CityField == other.CityField &&
        StateField == other.StateField &&
        PostalCodeField == other.PostalCodeField &&
        CountryField == other.CountryField &&
        POBoxField == other.POBoxField;
    }
  }

  /// <summary>
  /// Either side may be null; ConfirmObjectDeleted stores a pair with only the API side set.
  /// </summary>
  [ComVisible(false)]
  public struct DataEntityPair
  {
    public IDataEntity ApiEntity { get; set; }
    public IDataEntity OutlookEntity { get; set; }

    /// <summary>
    /// True only when both sides exist and both ids are non-empty, so the pair written by
    /// ConfirmObjectDeleted reports false.
    /// </summary>
    public bool HasValue =>
      !string.IsNullOrEmpty(ApiEntity?.Id) &&
      !string.IsNullOrEmpty(OutlookEntity?.Id);
  }

  [ComVisible(false)]
  public class EventData : ApiDataEntity
  {
    /// <summary>
    /// RemoteDataField gives the sort order, whether the field starts as a key or only as selected,
    /// and its default remote match. Subject, start and end start as keys.
    /// </summary>
    [LocalizedDisplayName("FieldName_Subject")]
    [Category("Main")]
    [RemoteDataField(SortIndex = 1, ByDefault = RemoteDataFieldDefaultSelection.KeyByDefault, DefaultMatch = "Name")]
    public string Subject { get; set; }

    [LocalizedDisplayName("FieldName_Start")]
    [Category("Main")]
    [RemoteDataField(SortIndex = 2, ByDefault = RemoteDataFieldDefaultSelection.KeyByDefault, DefaultMatch = "Start")]
    public DateTime StartDate { get; set; }

    [LocalizedDisplayName("FieldName_End")]
    [Category("Main")]
    [RemoteDataField(SortIndex = 3, ByDefault = RemoteDataFieldDefaultSelection.KeyByDefault, DefaultMatch = "End")]
    public DateTime EndDate { get; set; }

    [LocalizedDisplayName("FieldName_Description")]
    [Category("Main")]
    [RemoteDataField(SortIndex = 4, ByDefault = RemoteDataFieldDefaultSelection.SelectedByDefault, DefaultMatch = "Description")]
    public string Description { get; set; }

    [LocalizedDisplayName("FieldName_Location")]
    [Category("Main")]
    [RemoteDataField(SortIndex = 5, ByDefault = RemoteDataFieldDefaultSelection.SelectedByDefault, DefaultMatch = "Location")]
    public string Location { get; set; }

    /// <summary>
    /// The start is shown in the current culture's short general date/time format, followed by the
    /// subject.
    /// </summary>
    public override string ToString()
    {
      return $"{StartDate:g} {Subject}";
    }
  }

  [ComVisible(false)]
  public class ContactData : ApiDataEntity
  {
    [LocalizedDisplayName("FieldName_Company")]
    [Category("System")]
    public string CompanyName { get; set; }

    /// <summary>
    /// Of the three e-mail addresses, only the first has a RemoteDataField attribute and starts as
    /// selected.
    /// </summary>
    [LocalizedDisplayName("FieldName_Email", "{0} 1")]
    [Category("Main")]
    [RemoteDataField(ByDefault = RemoteDataFieldDefaultSelection.SelectedByDefault, DefaultMatch = "Email")]
    public string Email1Address { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_Email", "{0} 2")]
    public string Email2Address { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_Email", "{0} 3")]
    public string Email3Address { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_Email1Name")]
    public string Email1Name { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_Email2Name")]
    public string Email2Name { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_Email3Name")]
    public string Email3Name { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_FirstName")]
    [RemoteDataField(DefaultMatch = "First_Name")]
    public string FirstName { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_LastName")]
    [RemoteDataField(DefaultMatch = "Last_Name")]
    public string LastName { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_FullName")]
    [RemoteDataField(DefaultMatch = "Name")]
    public string FullName { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_Position")]
    public string Position { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_Website")]
    public string WebPage { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_PhoneMobile")]
    [RemoteDataField(DefaultMatch = "Mobile")]
    public string MobileTelephoneNumber { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_PhoneOffice")]
    [RemoteDataField(DefaultMatch = "Work_Phone")]
    public string BusinessTelephoneNumber { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_PhoneHome")]
    public string HomeTelephoneNumber { get; set; }

    [Category("Additional")]
    [LocalizedDisplayName("FieldName_PhoneHome", "{0} 2")]
    public string Home2TelephoneNumber { get; set; }

    [Category("Main")]
    [LocalizedDisplayName("FieldName_Notes")]
    [RemoteDataField(DefaultMatch = "Description")]
    public string Notes { get; set; }

    /// <summary>
    /// The address parts are separate properties, matching the street, city, state, postal code,
    /// country and PO box fields that MapAddressData names.
    /// </summary>
    public string CompanyId { get; set; }
    public string PictureFileName { get; set; }
    public string AddressStreet { get; set; }
    public string AddressCity { get; set; }
    public string AddressState { get; set; }
    public string AddressPostalCode { get; set; }
    public string AddressCountry { get; set; }
    public string AddressPOBox { get; set; }

    /// <summary>
    /// Returns FullName as is, so a contact without a full name shows as null.
    /// </summary>
    public override string ToString()
    {
      return FullName;
    }
  }
}

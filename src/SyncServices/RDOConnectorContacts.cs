// ReSharper disable PossibleInterfaceMemberAmbiguity

namespace TelraLin.OutlookPlugin.SyncServices
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;
	using Redemption;

	/// <summary>
	/// Contact connector over Redemption items. FromRDO reads an Outlook contact into ContactData,
	/// UpdateRDO writes ContactData back field by field, and GetFieldsForHash lists the values to
	/// hash. GetPicture and SetPicture move the contact picture through one temporary file per
	/// instance. The user settings choose which of the four Outlook address groups maps to the
	/// single ContactData address, and they are read again at each call.
	/// </summary>
	internal class RDOConnectorContacts : RDOConnector<ContactData, IRDOContactItem>
	{
		public RDOConnectorContacts()
			: base(rdoItemType.olContactItem)
		{
		}

		protected override string FormatForLogs(IRDOContactItem outlookItem) => outlookItem.FullName;

		protected override ContactData FromRDO(IRDOContactItem value)
		{
			// CompanyName is trimmed here and in UpdateRDO, so both directions work with trimmed
			// names.
			var ret = new ContactData
			{
				Id = value.EntryID,
				LastUpdated = value.LastModificationTime,

				CompanyName = value.CompanyName?.Trim(),
				Email1Address = value.Email1Address,
				Email1Name = value.Email1DisplayName,
				Email2Address = value.Email2Address,
				Email2Name = value.Email2DisplayName,
				Email3Address = value.Email3Address,
				Email3Name = value.Email3DisplayName,
				FirstName = value.FirstName,
				Home2TelephoneNumber = value.Home2TelephoneNumber,
				HomeTelephoneNumber = value.HomeTelephoneNumber,
				LastName = value.LastName,
				Position = value.JobTitle,
				BusinessTelephoneNumber = value.BusinessTelephoneNumber,
				WebPage = value.WebPage,
				FullName = value.FullName,
				MobileTelephoneNumber = value.MobileTelephoneNumber,

				Notes = value.Body,
			};

			// When the address setting matches none of the four groups, WrapAddress returns null
			// and the Address* fields keep their defaults.
			var address = WrapAddress(value);
			if (address != null)
			{
				ret.AddressStreet = address.Street;
				ret.AddressCity = address.City;
				ret.AddressState = address.State;
				ret.AddressPostalCode = address.PostalCode;
				ret.AddressCountry = address.Country;
				ret.AddressPOBox = address.PostOfficeBox;
			}
			return ret;
		}

		/// <summary>
		/// Yields 23 values in a fixed order, so adding, removing or reordering entries changes the
		/// sequence for every contact. Id, LastUpdated and the picture are not part of it, so a
		/// change to only those leaves the sequence unchanged.
		/// </summary>
		protected override IEnumerable<string> GetFieldsForHash(ContactData outlookItem)
		{
			yield return outlookItem.CompanyName;
			yield return outlookItem.Email1Address;
			yield return outlookItem.Email1Name;
			yield return outlookItem.Email2Address;
			yield return outlookItem.Email2Name;
			yield return outlookItem.Email3Address;
			yield return outlookItem.Email3Name;
			yield return outlookItem.FirstName;
			yield return outlookItem.Home2TelephoneNumber;
			yield return outlookItem.HomeTelephoneNumber;
			yield return outlookItem.LastName;
			yield return outlookItem.Position;
			yield return outlookItem.BusinessTelephoneNumber;
			yield return outlookItem.WebPage;
			yield return outlookItem.FullName;
			yield return outlookItem.MobileTelephoneNumber;

			yield return outlookItem.Notes;

			// These values come from whichever address group was chosen when the contact was read,
			// so switching the setting changes them for contacts whose groups differ.
			yield return outlookItem.AddressStreet;
			yield return outlookItem.AddressCity;
			yield return outlookItem.AddressState;
			yield return outlookItem.AddressPostalCode;
			yield return outlookItem.AddressCountry;
			yield return outlookItem.AddressPOBox;
		}

		/// <summary>
		/// Lets FromRDO and UpdateRDO handle whichever address group is selected with the same
		/// code. Each implementation forwards get and set straight to the matching properties of
		/// the wrapped COM item.
		/// </summary>
		private interface IAddressWrapper
		{
			string Street { get; set; }

			string City { get; set; }

			string State { get; set; }

			string PostalCode { get; set; }

			string Country { get; set; }

			string PostOfficeBox { get; set; }
		}

		private class HomeAddressWrapper : IAddressWrapper
		{
			/// <summary>
			/// Must be set before any other property is used, and every setter writes straight to
			/// this Outlook item.
			/// </summary>
			public IRDOContactItem ContactItem { get; set; }

			public string Street { get => ContactItem.HomeAddressStreet; set => ContactItem.HomeAddressStreet = value; }
			public string City { get => ContactItem.HomeAddressCity; set => ContactItem.HomeAddressCity = value; }
			public string State { get => ContactItem.HomeAddressState; set => ContactItem.HomeAddressState = value; }
			public string PostalCode { get => ContactItem.HomeAddressPostalCode; set => ContactItem.HomeAddressPostalCode = value; }
			public string Country { get => ContactItem.HomeAddressCountry; set => ContactItem.HomeAddressCountry = value; }
			public string PostOfficeBox { get => ContactItem.HomeAddressPostOfficeBox; set => ContactItem.HomeAddressPostOfficeBox = value; }
		}

		private class MailingAddressWrapper : IAddressWrapper
		{
			public IRDOContactItem ContactItem { get; set; }

			public string Street { get => ContactItem.MailingAddressStreet; set => ContactItem.MailingAddressStreet = value; }
			public string City { get => ContactItem.MailingAddressCity; set => ContactItem.MailingAddressCity = value; }
			public string State { get => ContactItem.MailingAddressState; set => ContactItem.MailingAddressState = value; }
			public string PostalCode { get => ContactItem.MailingAddressPostalCode; set => ContactItem.MailingAddressPostalCode = value; }
			public string Country { get => ContactItem.MailingAddressCountry; set => ContactItem.MailingAddressCountry = value; }
			public string PostOfficeBox { get => ContactItem.MailingAddressPostOfficeBox; set => ContactItem.MailingAddressPostOfficeBox = value; }
		}

		private class BusinessAddressWrapper : IAddressWrapper
		{
			public IRDOContactItem ContactItem { get; set; }

			public string Street { get => ContactItem.BusinessAddressStreet; set => ContactItem.BusinessAddressStreet = value; }
			public string City { get => ContactItem.BusinessAddressCity; set => ContactItem.BusinessAddressCity = value; }
			public string State { get => ContactItem.BusinessAddressState; set => ContactItem.BusinessAddressState = value; }
			public string PostalCode { get => ContactItem.BusinessAddressPostalCode; set => ContactItem.BusinessAddressPostalCode = value; }
			public string Country { get => ContactItem.BusinessAddressCountry; set => ContactItem.BusinessAddressCountry = value; }
			public string PostOfficeBox { get => ContactItem.BusinessAddressPostOfficeBox; set => ContactItem.BusinessAddressPostOfficeBox = value; }
		}

		private class OtherAddressWrapper : IAddressWrapper
		{
			public IRDOContactItem ContactItem { get; set; }

			public string Street { get => ContactItem.OtherAddressStreet; set => ContactItem.OtherAddressStreet = value; }
			public string City { get => ContactItem.OtherAddressCity; set => ContactItem.OtherAddressCity = value; }
			public string State { get => ContactItem.OtherAddressState; set => ContactItem.OtherAddressState = value; }
			public string PostalCode { get => ContactItem.OtherAddressPostalCode; set => ContactItem.OtherAddressPostalCode = value; }
			public string Country { get => ContactItem.OtherAddressCountry; set => ContactItem.OtherAddressCountry = value; }
			public string PostOfficeBox { get => ContactItem.OtherAddressPostOfficeBox; set => ContactItem.OtherAddressPostOfficeBox = value; }
		}

		/// <summary>
		/// Any setting value other than the four listed returns null, and address syncing is then
		/// skipped in both directions.
		/// </summary>
		private static IAddressWrapper WrapAddress(IRDOContactItem contactItem)
		{
			switch (ClassFactory.Instance.UserSettingsLoader.Settings.Contacts.MapAddressData.MapAddressType)
			{
				case MapAddressType.Business:
					return new BusinessAddressWrapper { ContactItem = contactItem };

				case MapAddressType.Home:
					return new HomeAddressWrapper { ContactItem = contactItem };

				case MapAddressType.Mailing:
					return new MailingAddressWrapper { ContactItem = contactItem };

				case MapAddressType.Other:
					return new OtherAddressWrapper { ContactItem = contactItem };
			}

			return null;
		}

		/// <summary>
		/// Returns true if at least one property was assigned. Each field is written only when
		/// HasChanged reports a difference.
		/// </summary>
		protected override bool UpdateRDO(ContactData source, IRDOContactItem value)
		{
			bool ret = false;

			// Trimmed before comparing, matching FromRDO, so an Outlook company name with
			// surrounding spaces is replaced by the trimmed value.
			var sourceCompanyName = source.CompanyName?.Trim();
			if (HasChanged(sourceCompanyName, value.CompanyName))
			{
				value.CompanyName = sourceCompanyName;
				ret = true;
			}

			if (HasChanged(source.Email1Address, value.Email1Address))
			{
				value.Email1Address = source.Email1Address;
				ret = true;
			}

			if (HasChanged(source.Email1Name, value.Email1DisplayName))
			{
				value.Email1DisplayName = source.Email1Name;
				ret = true;
			}

			if (HasChanged(source.Email2Address, value.Email2Address))
			{
				value.Email2Address = source.Email2Address;
				ret = true;
			}

			if (HasChanged(source.Email2Name, value.Email2DisplayName))
			{
				value.Email2DisplayName = source.Email2Name;
				ret = true;
			}

			if (HasChanged(source.Email3Address, value.Email3Address))
			{
				value.Email3Address = source.Email3Address;
				ret = true;
			}

			if (HasChanged(source.Email3Name, value.Email3DisplayName))
			{
				value.Email3DisplayName = source.Email3Name;
				ret = true;
			}

			if (HasChanged(source.FirstName, value.FirstName))
			{
				value.FirstName = source.FirstName;
				ret = true;
			}

			if (HasChanged(source.LastName, value.LastName))
			{
				value.LastName = source.LastName;
				ret = true;
			}

			if (HasChanged(source.Position, value.JobTitle))
			{
				value.JobTitle = source.Position;
				ret = true;
			}

			if (HasChanged(source.WebPage, value.WebPage))
			{
				value.WebPage = source.WebPage;
				ret = true;
			}

			if (HasChanged(source.MobileTelephoneNumber, value.MobileTelephoneNumber))
			{
				value.MobileTelephoneNumber = source.MobileTelephoneNumber;
				ret = true;
			}

			if (HasChanged(source.BusinessTelephoneNumber, value.BusinessTelephoneNumber))
			{
				value.BusinessTelephoneNumber = source.BusinessTelephoneNumber;
				ret = true;
			}

			if (HasChanged(source.HomeTelephoneNumber, value.HomeTelephoneNumber))
			{
				value.HomeTelephoneNumber = source.HomeTelephoneNumber;
				ret = true;
			}

			if (HasChanged(source.Home2TelephoneNumber, value.Home2TelephoneNumber))
			{
				value.Home2TelephoneNumber = source.Home2TelephoneNumber;
				ret = true;
			}

			// The wrapper writes directly to value, so each assignment below changes the Outlook
			// item at once.
			var address = WrapAddress(value);
			if (address != null)
			{
				if (HasChanged(source.AddressStreet, address.Street))
				{
					address.Street = source.AddressStreet;
					ret = true;
				}
				if (HasChanged(source.AddressCity, address.City))
				{
					address.City = source.AddressCity;
					ret = true;
				}
				if (HasChanged(source.AddressState, address.State))
				{
					address.State = source.AddressState;
					ret = true;
				}
				if (HasChanged(source.AddressPostalCode, address.PostalCode))
				{
					address.PostalCode = source.AddressPostalCode;
					ret = true;
				}
				if (HasChanged(source.AddressCountry, address.Country))
				{
					address.Country = source.AddressCountry;
					ret = true;
				}
				if (HasChanged(source.AddressPOBox, address.PostOfficeBox))
				{
					address.PostOfficeBox = source.AddressPOBox;
					ret = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// Created lazily by TempFilePath and reused for every picture read and write of this
		/// instance. Null means no file was made and Dispose has nothing to delete.
		/// </summary>
		private string tempFilePath;

		private string TempFilePath
		{
			get
			{
				if (tempFilePath == null)
				{
					// GetTempFileName creates an empty file; the ".jpg" name is a separate path,
					// so both are deleted in Dispose.
					tempFilePath = Path.GetTempFileName() + ".jpg";
				}

				return tempFilePath;
			}
		}

		/// <summary>
		/// Both files are removed: for a path such as "C:\Temp\tmp12.tmp.jpg", ChangeExtension with
		/// null gives "C:\Temp\tmp12.tmp", the empty file GetTempFileName created. Only IOException
		/// is ignored; any other exception leaves the method before base.Dispose runs.
		/// </summary>
		protected override void Dispose(bool isDisposing)
		{
			if (tempFilePath != null)
			{
				try
				{
					File.Delete(tempFilePath);
					File.Delete(Path.ChangeExtension(tempFilePath, null));
				}
				catch (IOException)
				{
					// ignored
				}
			}
			base.Dispose(isDisposing);
		}


		/// <summary>
		/// Any existing picture is removed first, so a null value clears the picture. With a
		/// picture and null input the result is true; with no picture and null input it is false.
		/// </summary>
		protected override bool SetPicture(byte[] value, IRDOContactItem target)
		{
			bool modified = false;

			if (target.HasPicture)
			{
				target.RemovePicture();
				modified = true;
			}

			if (value != null)
			{
				var filePath = TempFilePath;
				// The same temp file is overwritten on each call, and AddPicture is given its
				// path.
				File.WriteAllBytes(filePath, value);
				target.AddPicture(filePath);
				modified = true;
			}

			return modified;
		}

		/// <summary>
		/// Takes the first attachment whose file name contains "contactpicture" in any letter case,
		/// saves it to the temp file and returns its bytes. Returns null when the contact has no
		/// picture, or has one but no attachment matches and none failed.
		/// </summary>
		protected override byte[] GetPicture(IRDOContactItem source)
		{
			if (source.HasPicture)
			{
				RDOAttachments attachments = null;
				try
				{
					attachments = source.Attachments;
					var exceptions = new List<Exception>();
					// The attachment collection is indexed from 1, so i runs from 1 up to and
					// including Count.
					for (int i = 1; i <= attachments.Count; i++)
					{
						RDOAttachment attachment = null;
						try
						{
							attachment = attachments.Item(i);
							if (attachment.FileName.IndexOf("contactpicture", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								var filePath = TempFilePath;
								attachment.SaveAsFile(filePath);
								// Returning inside the loop still runs both finally blocks,
								// releasing the attachment and the collection. Errors logged for
								// earlier attachments are then discarded.
								return File.ReadAllBytes(filePath);
							}
						}
						catch (Exception e)
						{
							// A failure on one attachment is logged and kept, and the scan goes on
							// to the next one.
							exceptions.Add(e);
							ClassFactory.Instance.Logger.Log(e);
							// continue with other attachments, if any
						}
						finally
						{
							if (attachment != null)
							{
								Utils.ReleaseComObject(attachment);
							}
						}
					}

					// Reached only when no attachment matched. One error is rethrown as it is, and
					// several are wrapped in an AggregateException.
					if (exceptions.Count == 1)
					{
						throw exceptions[0];
					}
					else if (exceptions.Count > 0)
					{
						throw new AggregateException("Unable to extract picture from contact", exceptions);
					}
				}
				finally
				{
					if (attachments != null)
					{
						Utils.ReleaseComObject(attachments);
					}
				}
			}

			return null;
		}
	}
}

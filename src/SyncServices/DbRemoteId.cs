/*
 * Keeps a persistent two-way mapping between remote API item ids and Outlook entry ids in the
 * registry, plus one sync anchor per folder type. API-side entries sit under a key per folder type
 * whose path is built from the client's API URL, user id, the configured Outlook folder id and the
 * folder type name. Outlook-side entries sit under one shared "Outlook" subkey, keyed by entry id.
 * GetKey opens and caches the per-type keys and drops the whole cache when the URL or user id
 * changes. SetMapping writes or deletes both directions together, and ByRemoteId and ByEntryId
 * read them back.
 */
using System.Globalization;
using Microsoft.Win32;

namespace TelraLin.OutlookPlugin.SyncServices
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using TelraLin.OutlookPlugin.CirrusData;

	internal sealed class DbRemoteId : IDbRemoteId, IDisposable
	{
		private readonly RegistryPreferenceStorage _parentStorage;
		private readonly RestApiClient restApiClient;
		private Uri apiUrl;
		private string userId;
		private RegistryKey outlookRegistryKey;

		private const string OutlookKeyPath = @"Outlook";

		public DbRemoteId(RegistryPreferenceStorage parentStorage, RestApiClient apiClient)
		{
			_parentStorage = parentStorage;
			restApiClient = apiClient;
		}

		public void Dispose()
		{
			DisposeCachedKeys();
		}

		private RegistryKey OutlookRegistryKey => outlookRegistryKey ?? (outlookRegistryKey = RegistryPreferenceStorage.EnsureSubKey(_parentStorage.RegistryKey, OutlookKeyPath, true));

		private void DisposeCachedKeys()
		{
			// The values are copied and the dictionary is cleared before any Dispose call, so the
			// cache is already empty if one of them throws. Each invalidation also closes the
			// shared Outlook key, which is reopened lazily.
			var valuesToDispose = keysByFolderType.Values.ToArray();
			keysByFolderType.Clear();
			foreach (var value in valuesToDispose)
			{
				value.Item1.Dispose();
			}
			outlookRegistryKey?.Dispose();
			outlookRegistryKey = null;
		}

		public bool IsolatedByOutlookFolder => true;

		private string registryPath;
		private const string NameApiLastModificationTimeUtc = "ApiLastModificationTimeUtc";
		private const string NameOutlookLastModificationTimeUtc = "OutlookLastModificationTimeUtc";
		private const string NameOutlookEntryId = "OutlookEntryId";
		private const string NameOutlookDataHash = "OutlookDataHash";
		private const string NameApiDataHash = "ApiDataHash";
		private const string NameApiId = "ApiId";
		private const string NameLastAnchor = "LastAnchor";

		private readonly Dictionary<FolderType, Tuple<RegistryKey, string>> keysByFolderType = new Dictionary<FolderType, Tuple<RegistryKey, string>>();

		private RegistryKey GetKey(FolderType type)
		{
			var currentApiUrl = restApiClient.ApiUrl;
			var currentUserId = restApiClient.UserId;
			// Uri compares by value here. A change of server or account invalidates every cached
			// key, because the path prefix built below depends on both.
			if (currentApiUrl != apiUrl || currentUserId != userId)
			{
				DisposeCachedKeys();
				apiUrl = currentApiUrl;
				userId = currentUserId;
				registryPath = (apiUrl + @"/" + userId).Replace('\\', '/');
			}
			var syncParams = ClassFactory.Instance.UserSettingsLoader.Settings[type];
			var folderId = syncParams == null ? null : syncParams.Settings.OutlookFolderId.FolderId;
			if (keysByFolderType.ContainsKey(type))
			{
				if (keysByFolderType[type].Item2 != folderId)
				{
					DisposeCachedKeys();
				}
			}
			if (!keysByFolderType.ContainsKey(type))
			{
				var keyPath = registryPath;
				if (!string.IsNullOrEmpty(folderId))
				{
					keyPath += @"\" + folderId;
				}
				keyPath += @"\" + Enum.GetName(typeof(FolderType), type);
				var subKey = RegistryPreferenceStorage.EnsureSubKey(_parentStorage.RegistryKey, keyPath, true);
				keysByFolderType.Add(type, Tuple.Create(subKey, keyPath));
				return subKey;
			}
			return keysByFolderType[type].Item1;
		}

		/// <summary>
		/// Used for mapping timestamps: a missing or unparsable value falls back to the fixed UTC
		/// date below instead of failing.
		/// </summary>
		private static DateTime ParseLastUpdatedUtc(string dateValue)
		{
			return ParseLastUpdatedUtcInner(dateValue) ?? new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		}

		private static DateTime? ParseLastUpdatedUtcInner(string dateValue)
		{
			if (!string.IsNullOrEmpty(dateValue) &&
				DateTime.TryParseExact(dateValue, DateFormatUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
			{
				return parsed.ToUniversalTime();
			}

			return null;
		}

		/// <summary>
		/// The invariant "u" pattern stores whole seconds only, so fractional seconds are lost on a
		/// round trip through the registry.
		/// </summary>
		private const string DateFormatUtc = "u";

		private static string SerializeDate(DateTime dateTime)
		{
			return dateTime.ToUniversalTime().ToString(DateFormatUtc, CultureInfo.InvariantCulture);
		}

		private static string SerializeDate(IDataEntity dataEntity)
		{
			return SerializeDate(dataEntity.LastModificationTimeUtc);
		}

		public void SetMapping(FolderType folderType, DataEntityPair data)
		{
			// A pair without an Outlook id means the link is being removed. Both registry
			// directions are deleted and the API id is dropped from the folder type's deleted
			// queue, so ApiEntity must still be set.
			if (string.IsNullOrEmpty(data.OutlookEntity?.Id))
			{
				var apiEntityId = data.ApiEntity.Id;
				var oldMapping = this.ByRemoteId(folderType, apiEntityId);
				var oldOutlookId = oldMapping.OutlookEntity?.Id;
				if (!string.IsNullOrEmpty(oldOutlookId))
				{
					OutlookRegistryKey.DeleteSubKeyTree(oldOutlookId, false);
				}
				GetKey(folderType).DeleteSubKeyTree(apiEntityId, false);
				ClassFactory.Instance.GetDeletedQueue(folderType).DropDeleted(apiEntityId);
			}
			else
			{
				// Otherwise both directions are written with the same timestamps and hashes, so
				// ByRemoteId and ByEntryId return matching pairs. Both entities must be non-null
				// here.
				using (var idsKey = RegistryPreferenceStorage.EnsureSubKey(GetKey(folderType), data.ApiEntity.Id, true))
				{
					SetMappingDate(idsKey, data);
					idsKey.SetValue(NameOutlookEntryId, data.OutlookEntity.Id);
				}

				using (var outlookKey = RegistryPreferenceStorage.EnsureSubKey(OutlookRegistryKey, data.OutlookEntity.Id, true))
				{
					SetMappingDate(outlookKey, data);
					outlookKey.SetValue(NameApiId, data.ApiEntity.Id);
				}
			}
		}

		private static void SetMappingDate(RegistryKey key, DataEntityPair data)
		{
			key.SetValue(NameApiLastModificationTimeUtc, SerializeDate(data.ApiEntity));
			key.SetValue(NameOutlookLastModificationTimeUtc, SerializeDate(data.OutlookEntity));
			SetValue(key, NameApiDataHash, data.ApiEntity.DataHash);
			SetValue(key, NameOutlookDataHash, data.OutlookEntity.DataHash);
		}

		/// <summary>
		/// Null deletes the value, with no error if it is absent, so a cleared hash or anchor reads
		/// back as null instead of an empty string.
		/// </summary>
		private static void SetValue(RegistryKey key, string name, string value)
		{
			if (value == null)
			{
				key.DeleteValue(name, false);
			}
			else
			{
				key.SetValue(name, value);
			}
		}

		public DateTime? GetLastAnchor(FolderType folderType)
		{
			const string propertyName = NameLastAnchor;
			var stringValue = GetKey(folderType).GetValue(propertyName) as string;

			// Unlike mapping dates, a missing or unparsable anchor yields null, not the fallback
			// date.
			return ParseLastUpdatedUtcInner(stringValue);
		}

		public void SetLastAnchor(FolderType folderType, DateTime? value)
		{
			SetValue(GetKey(folderType), NameLastAnchor, value.HasValue ? SerializeDate(value.Value) : null);
		}

		public DataEntityPair ByRemoteId(FolderType folderType, string remoteId)
		{
			// A null key is treated as no stored mapping. The opened subkey is disposed here,
			// while the cached parent key stays open.
			using (var key = RegistryPreferenceStorage.EnsureSubKey(GetKey(folderType), remoteId, false))
			{
				if (key != null)
				{
					return new DataEntityPair
					{
						ApiEntity = new ApiDataEntity
						{
							Id = remoteId,
							LastUpdated = ParseLastUpdatedUtc(key.GetValue(NameApiLastModificationTimeUtc) as string),
							DataHash = key.GetValue(NameApiDataHash) as string
						},
						OutlookEntity = new ApiDataEntity
						{
							Id = key.GetValue(NameOutlookEntryId) as string,
							LastUpdated = ParseLastUpdatedUtc(key.GetValue(NameOutlookLastModificationTimeUtc) as string),
							DataHash = key.GetValue(NameOutlookDataHash) as string
						},
					};
				}
			}

			return new DataEntityPair();
		}

		public DataEntityPair ByEntryId(string entryId)
		{
			// Outlook-side keys are not split by folder type, URL or user, so an entry id resolves
			// the same way whatever account is current.
			using (var key = RegistryPreferenceStorage.EnsureSubKey(OutlookRegistryKey, entryId, false))
			{
				if (key != null)
				{
					return new DataEntityPair
					{
						ApiEntity = new ApiDataEntity
						{
							Id = key.GetValue(NameApiId) as string,
							LastUpdated = ParseLastUpdatedUtc(key.GetValue(NameApiLastModificationTimeUtc) as string),
							DataHash = key.GetValue(NameApiDataHash) as string
						},
						OutlookEntity = new ApiDataEntity
						{
							Id = entryId,
							LastUpdated = ParseLastUpdatedUtc(key.GetValue(NameOutlookLastModificationTimeUtc) as string),
							DataHash = key.GetValue(NameOutlookDataHash) as string
						},
					};
				}
			}

			return new DataEntityPair();
		}
	}
}

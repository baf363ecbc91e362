/*
 * Coordinates sign-in state, sync scheduling and sync runs using injected API, settings,
 * preference and attempt-tracker services. Startup initializes the API client and the settings in
 * parallel, then refreshes the remote object descriptors and saves the settings. Login does a
 * quick descriptor refresh and, when descriptors were already cached, starts a full refresh in the
 * background. CanAutoSyncNow reads the last attempt from the tracker, and RunSync writes its
 * outcome into a caller-supplied attempt record before saving tracker state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TelraLin.OutlookPlugin.CirrusData;
using TelraLin.OutlookPlugin.SyncServices;

namespace TelraLin.OutlookPlugin
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class MainLogicService
	{
		private readonly IFileSystemHelper fileSystemHelper;
		private readonly IUserSettingsLoader userSettingsLoader;
		private readonly IApiClient _apiClient;
		private readonly IPreferenceStorage _preferenceStorage;
		private readonly ISyncAttemptTracker _syncAttemptTracker;
		/// <summary>
		/// Each of these is filled on the first read of its property; null means not yet loaded, so
		/// preference changes made after that read are not seen by this instance.
		/// </summary>
		private bool? deleteInCsButtonVisible;
		private bool? deleteWatchHandlerEnabled;

		public MainLogicService(IFileSystemHelper fileSystemHelper, IUserSettingsLoader userSettingsLoader,
			IPreferenceStorage preferenceStorage, ISyncAttemptTracker syncAttemptTracker, IApiClient apiClient)
		{
			this.fileSystemHelper = fileSystemHelper;
			this.userSettingsLoader = userSettingsLoader;
			this._preferenceStorage = preferenceStorage;
			this._syncAttemptTracker = syncAttemptTracker;
			this._apiClient = apiClient;
		}

		public bool SaveLoginToken => _apiClient.TokenPersisted;
		/// <summary>
		/// When the descriptors are null the lifted comparison is false, so a signed-out user
		/// counts as past initial login only when at least one descriptor is cached.
		/// </summary>
		public bool InitialLoginCompleted => IsLoggedIn || userSettingsLoader.Settings.RemoteDescriptors?.Length > 0;
		public bool IsLoggedIn => _apiClient.IsAuthenticated;
		public string LoginUserId => _apiClient.UserId;

		public bool IsSyncEnabled(FolderType folderType)
		{
			if (!_apiClient.IsAuthenticated) { return false; }
			var syncParameters = GetSyncParameters(folderType);
			return syncParameters != null && syncParameters.SyncEnabled;
		}

		private SyncParameters GetSyncParameters(FolderType folderType)
		{
			switch (folderType)
			{
				case FolderType.Contacts:
					return userSettingsLoader.Settings.Contacts;

				case FolderType.Calendar:
					return userSettingsLoader.Settings.Events;
			}

			return null;
		}

		private static IEnumerable<FolderType> SupportedFolderTypes
		{
			get
			{
				yield return FolderType.Calendar;
				yield return FolderType.Contacts;
			}
		}

		/// <summary>
		/// Checks Calendar before Contacts and returns the first enabled type whose mapped Outlook
		/// folder id equals folderId, or null when none match.
		/// </summary>
		public FolderType? IsActiveFolder(string folderId)
		{
			foreach (var folderType in SupportedFolderTypes)
			{
				var syncParameters = GetSyncParameters(folderType);
				if (!syncParameters.SyncEnabled) { continue; }

				var settings = syncParameters.Settings;
				if (settings.OutlookFolderId.FolderId == folderId) { return folderType; }
			}

			return null;
		}

		public bool CanAutoSyncNow(FolderType folderType)
		{
			if (!IsLoggedIn) { return false; }

			var syncParameters = GetSyncParameters(folderType);
			// A SyncingPeriod of 0 turns automatic sync off. With no recorded attempt, a sync is
			// due at once. An attempt with no Completed time blocks a new run. Otherwise the next
			// run is due SyncingPeriod hours after the last attempt started: with 24 and a start
			// at 08:00, it becomes due after 08:00 the next day.
			if (syncParameters != null && syncParameters.SyncEnabled && syncParameters.Settings.SyncingPeriod != 0)
			{
				var itemsType = syncParameters.FolderType;
				var lastAttempt = _syncAttemptTracker.GetLastAttempt(itemsType);
				if (lastAttempt == null) { return true; }
				if (lastAttempt.Completed.HasValue)
				{
					var nextSync = lastAttempt.Started.AddHours((int)syncParameters.Settings.SyncingPeriod);
					if (nextSync.ToUniversalTime() < DateTime.UtcNow) { return true; }
				}
			}

			return false;
		}

		/// <summary>
		/// The outcome goes into newAttemptRecord rather than a return value. Exceptions are
		/// recorded and rethrown, and the finally block stamps Completed and saves tracker state on
		/// every exit, including the early return.
		/// </summary>
		public void RunSync(SyncAttemptDataElement newAttemptRecord)
		{
			try
			{
				var factory = ClassFactory.Instance;
				factory.Logger?.WriteDebugLog($"Sync requested: {newAttemptRecord.ItemsType}, from UI {newAttemptRecord.AttemptFromUi}");
				var remoteDescriptors = userSettingsLoader.Settings.RemoteDescriptors;
				// Without descriptors no field lookups are possible, so the attempt ends in the
				// error stage without throwing.
				if (remoteDescriptors == null)
				{
					factory.Logger?.WriteDebugLog($"Sync skipped: {newAttemptRecord.ItemsType}, the TelraLin object descriptions are not loaded");
					newAttemptRecord.Error = Properties.Resources.SyncNotReady;
					newAttemptRecord.CurrentStage = Properties.Resources.Stage_FinishedWithError;
					return;
				}

				switch (newAttemptRecord.ItemsType)
				{
					case FolderType.Contacts:
						var apiWorker = new ApiAccountWorker { ApiClient = factory.ApiClient };
						using (var outlookConnector = factory.CreateConnectorContacts())
						{
							var contactSyncLogic = new SyncLogic<ContactData>(outlookConnector,
								factory.RemoteContactDataConnector, factory.OutlookDeletedContactDataConnector, factory.RemoteDeletedContactDataConnector,
								factory.DbRemoteId, userSettingsLoader.Settings.Contacts, newAttemptRecord);

							// various lookup fields bugfix
							((RestApiClient)apiWorker.ApiClient).AccountIdFieldName = null;
							// Account matching is turned on only when a company object is mapped
							// and the named field of the mapped contact object exists, is not
							// deleted and is a lookup type. Otherwise AccountIdFieldName stays
							// null and ValidateContact clears CompanyId.
							if (!string.IsNullOrEmpty(contactSyncLogic.SyncParameters.MapCompanyObjectId))
							{
								var fields = remoteDescriptors.FirstOrDefault(d => string.Equals(d.ApiName, contactSyncLogic.SyncParameters.MapObjectData.MapObjectId)).Fields;
								var fieldToInclude = fields?.FirstOrDefault(f => f.Name == contactSyncLogic.SyncParameters.MapLocalAccountIdField(remoteDescriptors));
								if (fieldToInclude != null && !fieldToInclude.Value.IsDeleted &&
									(fieldToInclude.Value.DataType == FieldDataType.LookupRelationship || fieldToInclude.Value.DataType == FieldDataType.LookupMultiRelationships))
								{
									((RestApiClient)apiWorker.ApiClient).AccountIdFieldName = fieldToInclude.Value.Name;
									apiWorker.AccountMatchTableName = contactSyncLogic.SyncParameters.MapCompanyObjectId;
									apiWorker.AccountMatchFieldName = contactSyncLogic.SyncParameters.MapCompanyField;
								}
							}

							contactSyncLogic.OutlookItemVerification = apiWorker.ValidateContact;
							contactSyncLogic.RunSynchronously();
						}
						break;

					case FolderType.Calendar:
						using (var outlookConnector = factory.CreateConnectorEvents())
						{
							var eventSyncLogic = new SyncLogic<EventData>(outlookConnector,
								factory.RemoteEventDataConnector, factory.OutlookDeletedEventDataConnector, factory.RemoteDeletedEventDataConnector,
								factory.DbRemoteId, userSettingsLoader.Settings.Events, newAttemptRecord);
							eventSyncLogic.RunSynchronously();
						}
						break;
				}

				// Item types without a case reach this point too and are still marked finished and
				// successful.
				newAttemptRecord.CurrentStage = Properties.Resources.Stage_Finished;
				newAttemptRecord.Success = true;

			}
			catch (Exception ex)
			{
				newAttemptRecord.Error = ex.Message;
				newAttemptRecord.CurrentStage = Properties.Resources.Stage_FinishedWithError;
				throw;
			}
			finally
			{
				newAttemptRecord.Completed = DateTime.Now;
				_syncAttemptTracker.SaveState();
			}
		}

		public bool DeleteInCsButtonVisible
		{
			get
			{
				if (!deleteInCsButtonVisible.HasValue)
				{
					// With no stored preference, the button shows only when the delete watch
					// handler is off.
					deleteInCsButtonVisible = _preferenceStorage.DeleteInCsButtonVisible ?? !this.DeleteWatchHandlerEnabled;
				}

				return deleteInCsButtonVisible.Value;
			}
		}

		public bool DeleteWatchHandlerEnabled
		{
			get
			{
				if (!deleteWatchHandlerEnabled.HasValue)
				{
					deleteWatchHandlerEnabled = _preferenceStorage.DeleteWatchHandlerEnabled;
				}

				return deleteWatchHandlerEnabled.Value;
			}
		}

		public void Logout()
		{
			_apiClient.Logout();
			_preferenceStorage.AuthenticationToken = null;
			AddinModule.CurrentInstance?.OnLogout();
		}

		public void AttemptLogin(bool saveToken)
		{
			_apiClient.TokenPersisted = saveToken;
			this._apiClient.SignIn();
			if (_apiClient.IsAuthenticated)
			{
				// The quick refresh returns true only when cached descriptors existed; in that
				// case a full refresh and save run on a pool thread. Without a cache, the
				// synchronous call has already fetched with nothing prefilled, so no background
				// pass starts.
				if (RefreshRemoteDescriptors(quickMode: true))
				{
					// Let TelraLin UI process the successfull login and display the wizard immediately, then download ALL objects in background
					Task.Run(() => RefreshRemoteDescriptorsAndSaveAsync(false));
				}
			}
		}

		public void CancelLogin()
		{
			this._apiClient.CancelSignIn();
		}

		// return true if just quick sync of system objects is enough
		private bool RefreshRemoteDescriptors(bool quickMode)
		{
			var settings = userSettingsLoader.Settings;
			List<ObjectDescriptor> prefilledObjects = new List<ObjectDescriptor>();

			bool didQuick = false;
			if (quickMode && settings.RemoteDescriptors != null)
			{
				var mappedObjectIds = new HashSet<string>();
				mappedObjectIds.Add(settings.Contacts.MapCompanyObjectId ?? "");
				mappedObjectIds.Add(settings.Contacts.MapObjectData.MapObjectId ?? "");
				mappedObjectIds.Add(settings.Events.MapObjectData.MapObjectId ?? "");

				// we don't need all system objects, just ones which are really used during a sync run
				prefilledObjects.AddRange(settings.RemoteDescriptors.Where(d => d.Fields != null && !mappedObjectIds.Contains(d.ApiName)));
				didQuick = true;
			}

			settings.RemoteDescriptors = _apiClient.GetObjectDescriptors(prefilledObjects.ToArray()).ToArray();
			return didQuick;
		}

		private Task RefreshRemoteDescriptorsAndSaveAsync(bool quickMode)
		{
			this.RefreshRemoteDescriptors(quickMode);
			// The refresh runs synchronously first; quick mode then skips the save and returns an
			// already completed task.
			return quickMode ? Task.Delay(0) : userSettingsLoader.SaveAsync(notifySaved: false);
		}

		public void InitializeOutlookApis()
		{
			ClassFactory.Instance.FolderSelectorFactory.Initialize();
		}

		public Task StartInitializationAsync()
		{
			// The cast selects the Task.Run overload that takes Func<Task>, so the returned task
			// completes only when the inner async method finishes, not when it first awaits.
			return Task.Run((Func<Task>)StartAsynchronousInitializationInnerAsync);
		}

		private async Task StartAsynchronousInitializationInnerAsync()
		{
			var tApi = Task.Run(_apiClient.Initialize);
			var tFiles = Task.Run(InitializeFileSystemAndSettings);
			// Both must finish first, because the descriptor refresh uses the API client and the
			// preloaded settings.
			await Task.WhenAll(tApi, tFiles);

			await RefreshRemoteDescriptorsAndSaveAsync(false);
		}

		private void InitializeFileSystemAndSettings()
		{
			this.fileSystemHelper.Initialize();
			// Logger must be the first, to create log in DebugView to be mateched with log file
			ClassFactory.Instance.Logger.Initialize();
			this.userSettingsLoader.PreloadSettings();
			System.Diagnostics.Trace.WriteLine($"{DateTime.Now} Plugin started: {Utils.GetPluginTextInfo()}");
		}


		private class ApiAccountWorker
		{
			public IApiClient ApiClient { get; set; }

			public string AccountMatchTableName { get; set; }
			public string AccountMatchFieldName { get; set; }

			readonly Dictionary<string, string> knownIds = new Dictionary<string, string>();
			/// <summary>
			/// Returns null when the contact passes and an error message when its company cannot be
			/// resolved. Names are trimmed and cached per worker, empty results included, so '
			/// Acme' and 'Acme' share one API call and an unknown name is requested only once.
			/// Without a company name or match settings, CompanyId is cleared.
			/// </summary>
			public string ValidateContact(ContactData data)
			{
				if (!string.IsNullOrWhiteSpace(data.CompanyName) && !string.IsNullOrEmpty(AccountMatchFieldName) && !string.IsNullOrEmpty(AccountMatchTableName))
				{
					var accountName = data.CompanyName.Trim();

					if (knownIds.ContainsKey(accountName))
					{
						data.CompanyId = knownIds[accountName];
					}
					else
					{
						data.CompanyId = ApiClient.GetObjectId(AccountMatchTableName, AccountMatchFieldName, accountName);
						knownIds[accountName] = data.CompanyId;
					}

					if (string.IsNullOrWhiteSpace(data.CompanyId))
					{
						return $"Account not found: '{accountName}'";
					}
				}
				else
				{
					data.CompanyId = null;
				}

				return null;
			}
		}
	}
}

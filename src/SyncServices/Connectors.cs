using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Redemption;

namespace TelraLin.OutlookPlugin.SyncServices
{
  /// <summary>
  /// Reports Outlook items that were deleted locally, reading them from the registry queue. The
  /// queue value is passed through the converter to rebuild a minimal entity.
  /// </summary>
  internal class QueueBasedDeletedOutlookObjectConnector<T> : IDeletedDataConnector<T> where T : ApiDataEntity
  {
    private readonly RegistryQueue _queue;
    private readonly Func<string, T> _valueConverter;
    private readonly FolderType _folderType;
    private readonly IDbRemoteId _db;

    public QueueBasedDeletedOutlookObjectConnector(RegistryQueue queue, Func<string, T> valueConverter,
      FolderType folderType, IDbRemoteId db)
    {
      _queue = queue;
      _valueConverter = valueConverter;
      _folderType = folderType;
      _db = db;
    }

    /// <summary>
    /// Clears the mapping for the CRM id, leaving an empty Outlook side, and then drops the id from
    /// the queue. Without that, the next sync would delete the object again.
    /// </summary>
    public void ConfirmObjectDeleted(string id)
    {
      _db.SetMapping(_folderType, new DataEntityPair {ApiEntity = new ApiDataEntity {Id = id}, OutlookEntity = null});
      DropDeletedInfo(id);
    }

    //при успешном удалении в API - зачищаем очередь, чтобы не удалять объект повторно
    public void DropDeletedInfo(string id)
    {
      _queue.DropDeleted(id);
    }

    public IEnumerable<IDataWrapper<T>> GetDeleted()
    {
      // The queue is read lazily, so values dropped while the enumeration runs may or may not
      // appear. Without a converter, Data is null.
      foreach (var pair in _queue.ReadAll())
        yield return new StaticDataWrapper<T> {Id = pair.Key, Data = _valueConverter?.Invoke(pair.Value)};
    }
  }

  /// <summary>
  /// очередь идентификаторов удаленных объектов Outlook - тех объектов, которые мы экспортируем на API
  /// если в Outlook удаляется объект, который мы могли бы экспортировать (то есть будущий или текущий календарь или контакт),
  /// мы запоминаем его идентификатор в очередь - и обрабатываем удаление после удаления Outlook-объекта
  /// </summary>
  internal sealed class RegistryQueue : IDisposable, IDeletedQueue
  {
    private readonly RegistryKey regKey;

    public RegistryQueue(RegistryPreferenceStorage parentStorage, string path)
    {
      regKey = RegistryPreferenceStorage.EnsureSubKey(parentStorage.RegistryKey, path, true);
    }

    public void Dispose()
    {
      regKey.Dispose();
    }

    /// <summary>
    /// The value name is the Outlook id and the data is a readable name. Recording the same id
    /// again overwrites the entry, so an id is never queued twice.
    /// </summary>
    public void RecordDeleted(string id, string name)
    {
      regKey.SetValue(id, name);
    }

    public void DropDeleted(string id)
    {
      // The false argument makes a missing value a no-op, so dropping an id twice does not throw.
      regKey.DeleteValue(id, false);
    }

    public IEnumerable<KeyValuePair<string, string>> ReadAll()
    {
      // A value that is not a string is returned as null.
      foreach (var name in regKey.GetValueNames())
        yield return new KeyValuePair<string, string>(name, regKey.GetValue(name) as string);
    }
  }

  internal class RDOConnectorBase<T> : IDisposable where T : class, IRDOMail
  {
    //активная Redemption-сессия
    private IRDOSession rdoSession;
    //менеджер, который отслеживает жизнь нашей сессии
    private IDisposable outlookSessionScopeHelper;

    /// <summary>
    /// The session is opened on first use and shares the MAPI object of the running Outlook
    /// session. The scope helper is kept so the Outlook session stays alive as long as this
    /// connector does.
    /// </summary>
    protected IRDOSession Session
    {
      get
      {
        if (rdoSession == null)
        {
          var logger = ClassFactory.Instance?.Logger;
          logger?.WriteDebugLog("Opening the Redemption session");
          rdoSession = RedemptionLoader.new_RDOSession();
          var scope = TelraLin.OutlookPlugin.OutlookApi.OutlookHelper.CurrentOutlookSession();
          outlookSessionScopeHelper = scope;
          rdoSession.MAPIOBJECT = scope.Value.MAPIOBJECT;
          logger?.WriteDebugLog("Redemption session connected to the Outlook session");
        }

        return rdoSession;
      }
    }


    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~RDOConnectorBase()
    {
      Dispose(false);
    }

    public virtual string OutlookFolderId { get; set; }

    /// <summary>
    /// Returns null when the id cannot be opened, the item is not of type T, or it lies outside
    /// OutlookFolderId. Ownership of a returned item passes to the caller.
    /// </summary>
    protected T FindObjectById(string entryId)
    {
      IRDOMail rdo = null;
      T result = null;
      try
      {
        rdo = Session.GetMessageFromID(entryId);
        if (rdo != null)
        {
          result = rdo as T;
          // The parent folder is also checked when the cast failed but a folder is set. This lets
          // the non-matching item be released at the folder check.
          if (result != null || !string.IsNullOrEmpty(OutlookFolderId))
          {
            object parentFolder = rdo.Parent;
            try
            {
              //если выбран конкретный контакт и указана папка, проверяем, что найденный контакт вложен в нужную папку
              if (parentFolder is RDOFolder rdoFolder)
              {
                var folderId = rdoFolder.EntryID;
                // An empty folder id from Redemption is not treated as a mismatch, so the item is
                // kept.
                if (!string.IsNullOrEmpty(folderId) && !Session.CompareEntryIDs(folderId, OutlookFolderId))
                {
                  //не подходит - возвращаем ничего
                  Utils.ReleaseComObject(rdo);
                  rdo = null;
                  result = null;
                }
              }
            }
            catch (COMException) //Redemption не может получить ParentFolder (?)
            {
            }
            finally
            {
              if (parentFolder != null)
                Utils.ReleaseComObject(parentFolder);
            }
          }
        }

        // Clearing rdo stops the finally block from releasing the object that is being returned as
        // result; an item that is not returned is released there.
        if (result != null)
          rdo = null;
      }
      catch (COMException) //Redemption - по существу любая ошибка выдает COMException с кодом 0x8004010F
      {
      }
      finally
      {
        if (rdo != null)
          Utils.ReleaseComObject(rdo);
      }

      return result;
    }

    /// <summary>
    /// The scope helper is disposed before the Redemption session is released.
    /// </summary>
    protected virtual void Dispose(bool isDisposing)
    {
      outlookSessionScopeHelper?.Dispose();
      if (rdoSession != null)
        Utils.ReleaseComObject(rdoSession);
    }
  }
}

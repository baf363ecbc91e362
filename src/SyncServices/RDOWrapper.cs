/*
 * Wraps one Redemption item as a sync entity. It converts the item to an API entity on first
 * access, hashes selected fields so changes can be detected, and writes incoming data back through
 * a supplied updater, saving only when something changed. The connector supplies the conversion,
 * hashing, formatting and picture functions. The wrapper owns the COM item and releases it on
 * dispose or finalization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Redemption;

namespace TelraLin.OutlookPlugin.SyncServices
{
  internal class RDOWrapper<T, TRDO> : IDataWrapper<T>, IDataEntity, IDisposable, IRDOWrapper where T : ApiDataEntity where TRDO : class, IRDOMail
  {
    private readonly Func<TRDO, T> _dataConverter;
    private readonly Func<T, TRDO, bool> _dataUpdater;
    private readonly Func<TRDO, byte[]> _getPicture;
    private readonly Func<byte[], TRDO, bool> _setPicture;
    private readonly Func<TRDO, string> _humanReadableFormatter;
    private readonly Func<T, IEnumerable<string>> _getFields;

    private TRDO _rdoValue;

    public RDOWrapper(TRDO rdoValue, Func<TRDO, T> dataConverter, Func<TRDO, string> humanReadableFormatter,
      Func<T, IEnumerable<string>> getFields,
      Func<T, TRDO, bool> dataUpdater, Func<TRDO, byte[]> getPicture, Func<byte[], TRDO, bool> setPicture,
      bool supportsPicture)
    {
      _rdoValue = rdoValue;
      _dataConverter = dataConverter;
      _humanReadableFormatter = humanReadableFormatter;
      _getFields = getFields;
      _dataUpdater = dataUpdater;
      // Without picture support both picture delegates stay null, so GetPicture returns null and
      // Update skips pictures.
      if (supportsPicture)
      {
        _getPicture = getPicture;
        _setPicture = setPicture;
      }
    }

    public void Delete()
    {
      _rdoValue.Delete();
    }

    public byte[] GetPicture()
    {
      return _getPicture?.Invoke(_rdoValue);
    }

    public string Id => _rdoValue.EntryID;

    public DateTime LastModificationTimeUtc
    {
      get
      {
        var modTime = _rdoValue.LastModificationTime.ToUniversalTime();
        // After a save, the later of the item's own time and the recorded save time is returned,
        // so the item never appears older than its last write.
        if (savedUtc.HasValue && savedUtc.Value > modTime)
          return savedUtc.Value;
        return modTime;
      }
    }

    private T data;

    public T Data
    {
      get
      {
        try
        {
          // The converted entity is cached. If conversion throws a COM error, the previous cached
          // value is returned instead, which is null on first access.
          return data = data ?? CollectData();
        }
        catch (COMException)
        {
          return data;
        }
      }
    }

    private T CollectData()
    {
      var result = _dataConverter(_rdoValue);
      result.DataHash = CollectHash(result);
      return result;
    }

    public string DataHash => CollectHash(Data);

    private T dataForHash;
    private string lastHash;
    private DateTime? savedUtc;

    private string CollectHash(T useData)
    {
      // The hash is recomputed only when the data object differs by reference from the one hashed
      // last. The fields are written one per line, hashed with the default HashAlgorithm and
      // Base64-encoded.
      if (lastHash == null || !ReferenceEquals(dataForHash, useData))
        using (var stream = new MemoryStream())
        {
          var writer = new StreamWriter(stream);
          foreach (var field in _getFields(useData))
            writer.WriteLine(field);
          writer.Flush();
          // Each field, even a null one, writes a line break, so only an empty field list gets
          // here; null is then returned and nothing is cached.
          if (stream.Position == 0)
            return null;

          stream.Position = 0;
          using (var hasher = HashAlgorithm.Create())
          {
            lastHash = Convert.ToBase64String(hasher.ComputeHash(stream));
            dataForHash = useData;
          }
        }

      return lastHash;
    }

    public void Update(IDataWrapper<T> data)
    {
      var saveRequired = _dataUpdater(data.Data, _rdoValue);
      if (_setPicture != null)
      {
        var picture = data.GetPicture();
        if (picture != null && _setPicture(picture, _rdoValue))
          saveRequired = true;
      }

      if (saveRequired)
      {
        ClassFactory.Instance.Logger.WriteDebugLog("Saving RDO item " + _humanReadableFormatter?.Invoke(_rdoValue));
        _rdoValue.Save();
        savedUtc = DateTime.UtcNow;
        // Clearing the cache makes the next Data read convert the saved item again, which also
        // recomputes its hash.
        this.data = default(T); //дата устарела
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~RDOWrapper()
    {
      Dispose(false);
    }

    protected virtual void Dispose(bool isDisposing)
    {
      if (!ReferenceEquals(_rdoValue, null))
      {
        Utils.ReleaseComObject(_rdoValue);
        _rdoValue = default(TRDO);
      }
    }
  }
}

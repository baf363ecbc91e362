/*
 * Queues outgoing changes of one entity type as inserts, updates paired with an existing id, and
 * deletes, then hands them out in batches of BatchSize. Each Get call removes what it returns, so
 * callers drain the lists until HasMoreData turns false and no item is handed out twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelraLin.OutlookPlugin.SyncServices
{
  internal class ImportManager<T> where T : ApiDataEntity
  {
    public int BatchSize { get; set; } = 10;

    private readonly List<T> toImport = new List<T>();
    private readonly List<T> toDelete = new List<T>();
    private readonly List<Tuple<T, string>> toUpdate = new List<Tuple<T, string>>();

    public bool HasMoreData => toImport.Any() || toUpdate.Any() || toDelete.Any();

    private static TX[] GetData<TX>(List<TX> source, int length)
    {
      // Takes at most length items from the front of the list. With BatchSize 10 and 23 queued
      // items, successive calls return 10, 10 and 3 items, then an empty array.
      var n = Math.Min(length, source.Count);
      var data = new TX[n];
      for (var i = 0; i < n; i++)
        data[i] = source[i];
      source.RemoveRange(0, n);
      return data;
    }

    public T[] GetDelete()
    {
      return GetData(toDelete, BatchSize);
    }

    public Tuple<T, string>[] GetUpdate()
    {
      return GetData(toUpdate, BatchSize);
    }

    public T[] GetInsert()
    {
      return GetData(toImport, BatchSize);
    }

    public void Import(IDataWrapper<T> connectedData, T newData)
    {
      var connectedId = connectedData?.Id;
      if (string.IsNullOrEmpty(connectedId))
        toImport.Add(newData);
      else
        toUpdate.Add(Tuple.Create(newData, connectedId));
    }

    public void Delete(T data)
    {
      if (string.IsNullOrEmpty(data.PairedId))
        data.PairedId = data.Id;
      toDelete.Add(data);
    }
  }
}

/*
 * Maps Outlook appointments read through Redemption to EventData and back. SetDateRange stores the
 * window and then calls Initialize. GetSnapshot reads the folder's activities in that window and
 * releases the returned collection when enumeration ends. UpdateRDO compares each field before
 * writing it and returns whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Redemption;

namespace TelraLin.OutlookPlugin.SyncServices
{
  internal class RDOConnectorAppointments : RDOConnector<EventData, IRDOAppointmentItem>
  {
    private const int PlainBodyFormat = 1;

    private DateTime _dateMin;
    private DateTime _dateMax;

    public RDOConnectorAppointments() : base(rdoItemType.olAppointmentItem)
    {
    }

    protected override string FormatForLogs(IRDOAppointmentItem outlookItem)
    {
      return $"Appointment starting {outlookItem.Start:g} {outlookItem.Subject}";
    }

    public override void SetDateRange(DateTime dateMin, DateTime dateMax)
    {
      _dateMax = dateMax;
      _dateMin = dateMin;
      Initialize();
    }

    public override IEnumerable<IDataWrapper<EventData>> GetSnapshot()
    {
      var items = ((RDOFolder2) Folder).GetActivitiesForTimeRange(_dateMin, _dateMax, true);
      try
      {
        foreach (var wrapper in GetSnapshot(items))
          yield return wrapper;
      }
      finally
      {
        // The finally block runs when enumeration finishes or the caller disposes the enumerator
        // early, so the collection is released either way.
        Utils.ReleaseComObject(items);
      }
    }

    protected override EventData FromRDO(IRDOAppointmentItem value)
    {
      var result = new EventData
      {
        Id = value.EntryID,
        LastUpdated = value.LastModificationTime,
        Description = value.Body,
        EndDate = value.EndUTC.ToLocalTime(),
        StartDate = value.StartUTC.ToLocalTime(),
        Location = value.Location,
        Subject = value.Subject
      };
      // An occurrence gets its local start date appended in yyyyMMdd form, so occurrences on
      // different days get different ids.
      if (value.RecurrenceState == rdoRecurrenceState.olApptOccurrence)
        result.Id = $"{result.Id}.{result.StartDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}";
      return result;
    }

    protected override IEnumerable<string> GetFieldsForHash(EventData outlookItem)
    {
      yield return outlookItem.Description;
      yield return outlookItem.Location;
      yield return outlookItem.Subject;
      // Dates are hashed in UTC with the "u" format, which stops at whole seconds, so sub-second
      // differences leave the hash unchanged.
      yield return "Start:" + outlookItem.StartDate.ToUniversalTime().ToString("u");
      yield return "End:" + outlookItem.EndDate.ToUniversalTime().ToString("u");
    }


    private static bool IsValid(DateTime dateTime)
    {
      // Rejects dates 10000 days or more (about 27 years) from today, such as a default DateTime,
      // so they are never written to the item.
      return Math.Abs(dateTime.Subtract(DateTime.Today).TotalDays) < 10000;
    }

    private static bool HasChanged(DateTime dt1, DateTime dt2)
    {
      // Only a difference of a full minute or more counts; a 30-second difference leaves start and
      // end as they are.
      return Math.Abs(dt1.Subtract(dt2).TotalMinutes) >= 1;
    }

    protected override bool UpdateRDO(EventData source, IRDOAppointmentItem value)
    {
      var result = false;
      if (IsValid(source.StartDate) && IsValid(source.EndDate))
      {
        var sourceStart = source.StartDate.ToUniversalTime();
        var sourceEnd = source.EndDate.ToUniversalTime();
        if (HasChanged(value.StartUTC, sourceStart) || HasChanged(value.EndUTC, sourceEnd))
        {
          value.StartUTC = sourceStart;
          value.EndUTC = sourceEnd;
          result = true;
        }
      }

      // A null source location keeps Outlook's value, while an empty string still overwrites it.
      if (source.Location != null && value.Location != source.Location)
      {
        value.Location = source.Location;
        result = true;
      }

      if (HasChanged(source.Description, value.Body))
      {
        //нужно явно задать формат тела - иначе сбой
        if (value.BodyFormat != PlainBodyFormat)
          value.BodyFormat = PlainBodyFormat;
        value.Body = source.Description;
        result = true;
      }

      if (HasChanged(source.Subject, value.Subject))
      {
        value.Subject = source.Subject;
        result = true;
      }

      return result;
    }
  }
}

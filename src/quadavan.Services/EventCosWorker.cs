/*
 * Buffers incoming raw events in the UmsRawEvent table and drains that table in the background.
 * Each queue message received is stored with this server's id and its priority, then answered with
 * "Success". The loop started by Run repeatedly reads up to recordLimit rows for this server,
 * lowest priority value first, and hands each to EventServiceClient according to its priority,
 * with COS payloads going through CosEventParser. Handled rows are deleted in chunks of
 * processLimit. Run sets the server id used by both paths, so messages received before it are
 * stored under server 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Abp.Collections.Extensions;
using Abp.Extensions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using quadavan.ServiceCore;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Api.UmsServiceClients.Utilities;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services;

public class EventCosWorker : UmsServiceBase, IEventCosWorker
{
    /// <summary>
    /// Token checked by the polling loop to end it; it comes from the source created in Run.
    /// </summary>
    private CancellationToken _ct;
    private readonly ILogger<EventCosWorker> _logger;
    private readonly ServiceSettings _serviceSettings;
    private int _recordLimit;
    private int _processedLimit;
    private int _serverId = 0;
    /// <summary>
    /// Context used only by the receive path; the polling loop keeps its own in a local, so the two
    /// never share a context.
    /// </summary>
    private quadavanDbContext _db = null;

    /// <summary>
    /// Keyless set over IntReturn, used to read the Id returned by the insert's OUTPUT clause.
    /// </summary>
    private DbSet<quadavanDbContext.IntReturn> _dbSet;

    public EventCosWorker(ILogger<EventCosWorker> logger, IServiceResourceManager serviceResourceManager) : base("quadavan.CosEvent", false)
    {
        _logger = logger;
        _serviceSettings = serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
    }

    public void Run(int serverId, int recordLimit, int processLimit)
    {
        _serverId = serverId;
        _recordLimit = recordLimit;
        _processedLimit = processLimit;

        using (var cancelSource = new CancellationTokenSource())
        {
            _ct = cancelSource.Token;

            // Run returns at once; the loop runs on its own task, which is not kept or awaited.
            Task.Factory.StartNew(() => CosQueWorkerTask(), _ct);
        }
    }

    protected override async Task OnMessageReceived(object sender, BasicDeliverEventArgs ea)
    {
        if (_serviceSettings.LogRawEventStorage)
        {
            _logger.LogDebug($"Received RawEvent " + ea.BasicProperties.CorrelationId);
        }

        var message = Encoding.UTF8.GetString(ea.Body.ToArray());

        // An empty body is not stored but is still acknowledged below.
        if (!message.IsNullOrEmpty())
        {
            int id = StoreMessage(message);
            if (_serviceSettings.LogRawEventStorage)
            {
                _logger.LogDebug($"Stored RawEvent {id}:{ea.BasicProperties.CorrelationId}");
            }
        }

        // Replies Success whether or not storing succeeded; StoreMessage reports failure only by
        // returning -1 and logging.
        await _rmq.ReplyToClient(ea, "Success");
    }

    private static void CheckDbConnection(ref quadavanDbContext db)
    {
        // CanConnect performs a database round-trip on each call; a new context replaces one that
        // is missing or cannot reach the database.
        if (db == null || !db.Database.CanConnect())
        {
            db = quadavanServiceDbContext.CreateDbContext();
        }
    }

    private static void CheckDbConnection(ref quadavanDbContext db, ref DbSet<quadavanDbContext.IntReturn> dbSet)
    {
        if (db == null || !db.Database.CanConnect())
        {
            db = quadavanServiceDbContext.CreateDbContext();
            db.RawEvents.IgnoreQueryFilters().IgnoreAutoIncludes();
            dbSet = db.Set<quadavanDbContext.IntReturn>();
            dbSet.IgnoreAutoIncludes().IgnoreQueryFilters();
        }
    }

    private int StoreMessage(string message)
    {
        CheckDbConnection(ref _db, ref _dbSet);

        int id = -1;
        // Deserialization runs outside the try, so a malformed message throws out to
        // OnMessageReceived instead of returning -1.
        CommsMsg parsedCommsMsg = JsonSerializer.Deserialize<CommsMsg>(message);

        try
        {
            var parameters = new object[]
            {
                new SqlParameter("@ServerId", _serverId),
                new SqlParameter("@CreationTime", DateTime.Now),
                new SqlParameter("@EventInfo", message),
                new SqlParameter("@EventPriority", parsedCommsMsg.EventPriority),
            };
            var sqlParameters = "insert into UmsRawEvent (ServerId, CreationTime, EventInfo, EventPriority) output inserted.Id values (@ServerId, @CreationTime, @EventInfo, @EventPriority)";
            // AsEnumerable keeps EF from composing further SQL around the INSERT, and First reads
            // the single Id row from OUTPUT.
            id = _dbSet.FromSqlRaw(sqlParameters, parameters).AsEnumerable().First().Value;
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to store COS event");
            _logger.LogError(ex.Message);
        }

        return id;
    }

    private async Task ProcessEvents(List<RawEvent> rawEvents, quadavanDbContext db)
    {
        List<RawEvent> ProccesedItems = new List<RawEvent>();
        // Starts as Success and is only assigned in the COS branch.
        ErrorCode processStatus = ErrorCode.Success;

        foreach (var evt in rawEvents)
        {
            try
            {
                if (_serviceSettings.LogRawEventStorage)
                {
                    _logger.LogDebug($"Begin process RawEvents {evt.Id}");
                }
                var cosMessage = JsonSerializer.Deserialize<CommsMsg>(evt.EventInfo);

                // Priorities not listed here do nothing but still count as processed, so their
                // rows are deleted.
                switch (evt.EventPriority)
                {
                    case RawEventPriority.EVENT_COS:
                    case RawEventPriority.COS:
                    case RawEventPriority.OEM_COS:
                    case RawEventPriority.WIEGAND_COS:
                        EventCosInfo eventCosInfo = CosEventParser.ParseEvent(evt.EventInfo);
                        if (eventCosInfo != null)
                        {
                            processStatus = await EventServiceClient.RaiseCosEventAsync(eventCosInfo);
                        }
                        else
                        {
                            processStatus = ErrorCode.InvalidEventCosInfo;
                            _logger.LogError($"Failed to parse RawEvents {evt.Id}");
                        }
                        break;

                    case RawEventPriority.EVENT_DATA:
                    case RawEventPriority.EVENT_EXTRACT_CARD:
                    case RawEventPriority.CARDHOLDER_CARD_EXTRACT:
                        // These payloads hold EventCosInfo JSON directly and skip CosEventParser;
                        // the returned status is not checked.
                        await EventServiceClient.RaiseEventAsync(JsonSerializer.Deserialize<EventCosInfo>(cosMessage.Payload), true);
                        break;
                    case RawEventPriority.EVENT_DATA_LIST:
                        var eventList = JsonSerializer.Deserialize<List<EventCosInfo>>(cosMessage.Payload);
                        foreach (var eventItem in eventList)
                        {
                            await EventServiceClient.RaiseEventAsync(eventItem, true);
                        }
                        break;

                    case RawEventPriority.OPERATION_LOG:
                    case RawEventPriority.OPERATION_LOG_2:
                        var audit = JsonSerializer.Deserialize<UmsAuditInfo>(cosMessage.Payload);
                        if (audit != null)
                        {
                            // Audits without change logs are raised with a null second argument;
                            // those with change logs go through the single-entry call.
                            if (audit.ChangeLogs.IsNullOrEmpty())
                            {
                                await EventServiceClient.RaiseAuditLogEventAsync(audit, null);
                            }
                            else
                            {
                                await EventServiceClient.RaiseSingleEntryAuditLogEventAsync(audit);
                            }
                        }
                        break;
                }

                // A DatabaseError stops the batch before the failing event is added, so its row
                // stays in the table and is read again on the next poll.
                if (processStatus == ErrorCode.DatabaseError)
                {
                    _logger.LogError($"Processed RawEvents {evt.Id} failed");
                    break;
                }
                else
                {
                    ProccesedItems.Add(evt);
                    if (_serviceSettings.LogRawEventStorage)
                    {
                        _logger.LogDebug($"Processed RawEvents {evt.Id}");
                    }

                    // Deletes in chunks: with processLimit 50 and 120 handled events, rows are
                    // removed after the 50th and the 100th, and the last 20 at the end of the
                    // method.
                    if (ProccesedItems.Count >= _processedLimit)
                    {
                        db.RawEvents.RemoveRange(ProccesedItems);
                        db.SaveChanges();
                        ProccesedItems.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to process RawEvents {evt.Id}: {ex.Message}");
            }
        }

        if (ProccesedItems.Count > 0)
        {
            db.RawEvents.RemoveRange(ProccesedItems);
            db.SaveChanges();
        }

        if (processStatus == ErrorCode.DatabaseError)
        {
            // Pauses before the caller polls again, so a failing database is not retried at once.
            await Task.Delay(2000); // 2 sec
        }

        if (_serviceSettings.LogRawEventStorage)
        {
            _logger.LogDebug($"Processed RawEvents completed");
        }
    }

    private async Task CosQueWorkerTask()
    {
        _ct.ThrowIfCancellationRequested();
        bool moreToDo = true;
        quadavanDbContext db = null;
        int emptyCount = 0;
        while (moreToDo)
        {
            try
            {
                CheckDbConnection(ref db);
                // After CheckDbConnection, a failure here means even a freshly created context
                // could not connect.
                if (db != null && db.Database.CanConnect())
                {
                    // Rows are ordered by the numeric value of EventPriority, then by Id, so
                    // within a priority the oldest inserted row comes first; SYSTEM_LOG rows are
                    // never read here.
                    var rawEvents = db.RawEvents
                        .Where(e => e.ServerId == _serverId && e.EventPriority != RawEventPriority.SYSTEM_LOG)
                        .OrderBy(e => e.EventPriority)
                        .ThenBy(e => e.Id)
                        .Take(_recordLimit)
                        .ToList();

                    if (rawEvents.Count() > 0)
                    {
                        emptyCount = 0;
                        await ProcessEvents(rawEvents, db);
                    }
                    else
                    {
                        emptyCount++;
                        // Integer backoff: 1 to 4 consecutive empty polls wait 1 s, 5 to 9 wait 2
                        // s, and the wait grows until it reaches the cap of 5 s from the 20th
                        // onward.
                        int timeout = emptyCount * 2 / 10 + 1;
                        if (timeout > 5) timeout = 5;
                        await Task.Delay(timeout * 1000);
                    }

                    if (_ct.IsCancellationRequested)
                    {
                        moreToDo = false;
                        // The throw is caught below and logged; moreToDo is already false, so the
                        // loop then ends.
                        _ct.ThrowIfCancellationRequested();
                        _logger.LogError("CosQueWorkerTask: IsCancellationRequested");
                    }
                }
                else
                {
                    _logger.LogError($"CosQueWorkerTask: Unable to connect to database, wait and try again");
                    await Task.Delay(5000); // 5 sec
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("CosQueWorkerTask: " + ex.Message);
            }
        }
    }
}

/*
 * Declares an empty EventActionService and an internal ActivityInfo type that holds per-cardholder
 * activity tracking data without any behavior.
 */
using RabbitMQ.Client;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using quadavan.EntityFrameworkCore;
using quadavan.Entities;
using Abp.Domain.Entities;
using quadavan.ServiceCore.Api;
using quadavan.ServiceCore.Messages;
using quadavan.ServiceCore.Shared;
using quadavan.ServiceCore.Shared.Common;
using quadavan.Application.Shared;
using quadavan.Core.Utils;
using quadavan.DataTransferObject;
using RabbitMQ.Client.Events;
using quadavan.ServiceCore.Redis;
using System.Buffers.Binary;
using System.Net.Sockets;
using quadavan.ServiceCore;
using System.Reflection.Metadata;

namespace quadavan.Services
{
    public class EventActionService
    {
        public EventActionService()
        {
        }
    }

    /// <summary>
    /// WarningRaised is nullable, so null means no warning time is stored. The two flags default to
    /// false until they are set.
    /// </summary>
    internal class ActivityInfo
    {
        public int Id { get; set; }
        public int CardholderId { get; set; }
        public DateTime TimeStamped { get; set; }
        public DateTime? WarningRaised { get; set; }
        public bool Expired { get; set; }
        public bool InactivityExempted { get; set; }
    }
}

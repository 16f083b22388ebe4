/*
 * Holds region occupancy data in two shapes. RegionOccupancyDto is one flat row that mixes region
 * and cardholder fields, while RegionOccupancyReportDto nests a list of CardholderActivityDetails
 * under each region's name, notes and count.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    public class RegionOccupancyDto : EntityDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public int CardholdersInRegion { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? DateTimeEntered { get; set; }
        /// <summary>
        /// Nullable, as DateTimeEntered is, so a row may carry no cardholder.
        /// </summary>
        public int? CardholderId { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// Kept apart from the inherited Id key.
        /// </summary>
        public int RegionId { get; set; }
        public string DoorName { get; set; }
        public string Region { get; set; }
        public string CardholderEmployeeId { get; set; }
        public string Department { get; set; }
    }

    public class CardholderActivityDetails
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? DateTimeEntered { get; set; }
        /// <summary>
        /// A text form carried beside the raw nullable DateTimeEntered.
        /// </summary>
        public string DateTimeEnteredText { get; set; }
        public string DoorName { get; set; }
    }

    public class RegionOccupancyReportDto
    {
        public string Name { get; set; }
        public string Notes { get; set; }
        public int CardholdersInRegion { get; set; }
        public List<CardholderActivityDetails> CardholderActivities { get; set; }
    }
}

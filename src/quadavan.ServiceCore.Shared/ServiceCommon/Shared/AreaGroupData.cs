/*
 * An area group is a list of AssignedArea entries, each an area number with arm, disarm, reset and
 * timed switches. AssignedArea gives value equality over Area and those four switches, with a
 * matching hash, so entries compare by content in sets, dictionaries or Distinct.
 */
using System;
using System.Collections.Generic;

namespace quadavan.ServiceCommon.Shared
{
    public class AreaGroupData
    {
        public IList<AssignedArea> AssignedAreas { get; set; }

    }

    public class AssignedArea:IEquatable<AssignedArea>

    {
        public bool Assigned { get; set; }
        public int Area { get; set; }

        public bool Arm { get; set; }

        public bool Disarm { get; set; }

        public bool Reset { get; set; }

        public bool Timed { get; set; }

        /// <summary>
        /// Assigned is left out, so two entries that differ only in Assigned count as equal and
        /// hash alike.
        /// </summary>
        public bool Equals(AssignedArea? other)
        {
            if (other == null)
                return false;

            return other.Area == this.Area && other.Arm == this.Arm && other.Disarm == this.Disarm && other.Reset == this.Reset && other.Timed == this.Timed;
        }

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as AssignedArea);
        }

        public override int GetHashCode()
        {
            return (Area, Arm, Disarm,Reset, Timed).GetHashCode();
        }
    }
}

using System;

namespace quadavan.Entities
{
    /// <summary>An id and the name the card holder list is sorted by (GetNext/GetPrevious).</summary>
    public class fk<TKey, TName>
    {
        public fk(TKey id, TName name)
        {
            Id = id;
            Name = name;
        }

        public TKey Id { get; }

        public TName Name { get; }
    }

    /// <summary>A custom field's type with the card holder's map row that holds its value (GetReportCustomFields).</summary>
    public class fo<TType, TData>
    {
        public fo(TType customType, TData data)
        {
            CustomType = customType;
            Data = data;
        }

        public TType CustomType { get; }

        public TData Data { get; }
    }

    public partial class WmsCardHoldersAppService
    {
        /// <summary>Whether <paramref name="candidate"/> comes after <paramref name="current"/> in the last name, id order.</summary>
        private static bool CompareForwards(fk<int, string> candidate, fk<int, string> current)
        {
            var byName = string.Compare(candidate.Name, current.Name, StringComparison.OrdinalIgnoreCase);
            return byName > 0 || (byName == 0 && candidate.Id > current.Id);
        }

        /// <summary>Whether <paramref name="candidate"/> comes before <paramref name="current"/> in the last name, id order.</summary>
        private static bool CompareBackWards(fk<int, string> candidate, fk<int, string> current)
        {
            var byName = string.Compare(candidate.Name, current.Name, StringComparison.OrdinalIgnoreCase);
            return byName < 0 || (byName == 0 && candidate.Id < current.Id);
        }
    }
}

using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Riok.Mapperly.Abstractions;
using Abp.Mapperly;
using quadavan.Entities.Dtos;

namespace quadavan.Mappers
{
    [Mapper]
    public partial class CardHolderEditToApiCardHolderEditMapper : MapperBase<CardHolderEdit, ApiCardHolderEdit>
    {
        public override ApiCardHolderEdit Map(CardHolderEdit source)
        {
            return MapInternal(source);
        }

        public override void Map(CardHolderEdit source, ApiCardHolderEdit destination)
        {
            MapInternal(source, destination);
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        [return: NotNullIfNotNull("source")]
        private ApiCardHolderEdit MapInternal(global::quadavan.Entities.Dtos.CardHolderEdit? source)
        {
            if (source == null)
            {
                return null;
            }

            var target = new global::quadavan.Entities.Dtos.ApiCardHolderEdit();
            target.Id = source.Id;
            target.LastName = source.LastName;
            target.FirstName = source.FirstName;
            target.Email = source.Email;
            target.DepartmentId = source.DepartmentId;
            target.EmployeeId = source.EmployeeId;
            target.PersonType = source.PersonType;
            target.UAGId = source.UAGId;
            target.UAGLinked = source.UAGLinked;
            target.UserDefinedDataDtos = source.UserDefinedDataDtos;
            target.Base64Image = source.Base64Image;
            return target;
        }

        [GeneratedCode("Riok.Mapperly", "4.3.1.0")]
        private void MapInternal(global::quadavan.Entities.Dtos.CardHolderEdit source, global::quadavan.Entities.Dtos.ApiCardHolderEdit destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.Id = source.Id;
            destination.LastName = source.LastName;
            destination.FirstName = source.FirstName;
            destination.Email = source.Email;
            destination.DepartmentId = source.DepartmentId;
            destination.EmployeeId = source.EmployeeId;
            destination.PersonType = source.PersonType;
            destination.UAGId = source.UAGId;
            destination.UAGLinked = source.UAGLinked;
            destination.UserDefinedDataDtos = source.UserDefinedDataDtos;
            destination.Base64Image = source.Base64Image;
        }
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using quadavan.ServiceCore.Shared;

namespace quadavan.Entities.Dtos
{
    /// <summary>
    /// Values count up from 0 in order, so add new members at the end.
    /// </summary>
    public enum ElementType
    {
        Label,
        LastName,
        FirstName,
        Department,
        Email,
        EmployeeId,
        CardholderImage,
        StaticImage,
        PropertyField1,
        PropertyField2,
        // Other names of the members above, named by the card design preview.
        Title = Label,
        PhotoImage = CardholderImage,
        Property1 = PropertyField1,
        Property2 = PropertyField2
    }
}

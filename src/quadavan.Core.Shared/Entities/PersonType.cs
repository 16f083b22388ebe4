namespace quadavan.Entities
{
    /// <summary>
    /// Kind of person a cardholder record stands for (CardHolder.PersonType and the cardholder DTOs).
    /// </summary>
    public enum PersonType
    {
        Cardholder = 0
    }
}

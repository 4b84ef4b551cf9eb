namespace NdsCawsCheck
{
    /// <summary>
    /// Which field of a counterparty a rule reads; parsed from the template's target attribute.
    /// </summary>
    enum FieldType
    {
        inn,
        kpp,
        date
    }
}

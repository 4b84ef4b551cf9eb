namespace NdsCawsCheck
{
    /// <summary>
    /// The service's state code of a counterparty (see ndsCawsCheck.xml, states); only cast to and from int.
    /// </summary>
    enum NdsCawsState
    {
    }
}

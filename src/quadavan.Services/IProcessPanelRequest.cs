namespace quadavan.Services
{
    internal interface IProcessPanelRequest
    {
        /// <summary>
        /// Process the panel request and return the response.
        /// </summary>
        /// <param name="request">The request to be processed.</param>
        Task<string> ProcessDataRequestAsync(byte[] request);
    }
}

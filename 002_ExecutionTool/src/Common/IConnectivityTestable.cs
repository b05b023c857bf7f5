namespace ExecutionTool.Common
{
    /// <summary>
    /// Interface for exposure of TestConnection operation.
    /// </summary>
    /// <typeparam name="T">The endpoints type.</typeparam>
    public interface IConnectivityTestable<T>
    {
        /// <summary>
        /// Test the connection to a set of endponts.
        /// </summary>
        /// <param name="endpoint">The endpoint to be tested.</param>
        void TestConnection(T endpoint);
    }
}

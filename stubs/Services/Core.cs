// Stand-in for Unity Services Core (no Unity here): initialisation state and the request error base.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Unity.Netcode.Runtime")]

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        // Nothing to reach: completes at once, so an await continues on the caller's thread.
        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        // The services answer over the network: each call takes a moment like a round trip.
        internal static Task RoundTrip() => Task.Delay(250);

        internal static void Require()
        {
            if (State != ServicesInitializationState.Initialized)
                throw new ServicesInitializationException("Singleton is not initialized. Please call UnityServices.InitializeAsync() to initialize.");
        }
    }

    public class ServicesInitializationException : Exception
    {
        public ServicesInitializationException(string message) : base(message) { }
    }

    public class RequestFailedException : Exception
    {
        public int ErrorCode { get; }
        public RequestFailedException(int errorCode, string message) : this(errorCode, message, null) { }
        public RequestFailedException(int errorCode, string message, Exception innerException) : base(message, innerException) { ErrorCode = errorCode; }
    }
}

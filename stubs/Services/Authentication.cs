// Stand-in for Unity Authentication (no Unity here): anonymous sign-in that always succeeds, no account.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
        void SignOut(bool clearCredentials = false);
    }

    public static class AuthenticationService
    {
        static readonly LocalAuthentication s_Instance = new LocalAuthentication();

        // Like the real service, usable only after UnityServices.InitializeAsync.
        public static IAuthenticationService Instance { get { UnityServices.Require(); return s_Instance; } }

        sealed class LocalAuthentication : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }

            public async Task SignInAnonymouslyAsync()
            {
                await UnityServices.RoundTrip();
                // A fresh id per process, shaped like the service's (28 letters and digits).
                if (PlayerId == null) PlayerId = Guid.NewGuid().ToString("N").Substring(0, 28);
                IsSignedIn = true;
            }

            public void SignOut(bool clearCredentials = false) => IsSignedIn = false;
        }
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message, Exception innerException = null) : base(errorCode, message, innerException) { }
    }
}

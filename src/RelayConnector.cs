using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;

namespace WeTank
{
    /// <summary>
    /// The online services behind HOST ONLINE and JOIN: anonymous sign-in, a relay allocation with
    /// its join code, joining by code, and plain words for whatever goes wrong on the way.
    /// </summary>
    public static class RelayConnector
    {
        const string NoGame = "No game found with that code. Check it and try again.";
        const string TimedOut = "The online service took too long to answer. Check your connection and try again.";
        const string NoSignIn = "Couldn't sign in to the online service. Check your internet connection and try again.";
        const string NoNetwork = "Couldn't reach the online service. Check your internet connection and try again.";

        static bool s_Initialized;

        public static async Task SignInAsync()
        {
            // The services start once per process; a signed-in player stays signed in.
            if (!s_Initialized)
            {
                await UnityServices.InitializeAsync();
                s_Initialized = true;
            }
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        /// <summary>A relay allocation with room for maxGuests, and the code guests join with.</summary>
        public static async Task<(Allocation allocation, string code)> CreateAsync(int maxGuests)
        {
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(maxGuests);
            string code = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
            return (allocation, code);
        }

        public static Task<JoinAllocation> JoinAsync(string code)
        {
            return RelayService.Instance.JoinAllocationAsync(code);
        }

        /// <summary>A message for the main menu's error banner.</summary>
        public static string Friendly(Exception e)
        {
            if (e == null) return "Something went wrong. Try again.";
            if (e is AggregateException agg && agg.InnerException != null) e = agg.InnerException;
            string text = (e.Message ?? "").ToLowerInvariant();

            if (e is RelayServiceException relay)
            {
                if (relay.Reason == RelayExceptionReason.JoinCodeNotFound
                    || (text.Contains("code") && (text.Contains("not found") || text.Contains("invalid"))))
                    return NoGame;
            }
            if (e is TimeoutException || e is OperationCanceledException
                || text.Contains("timed out") || text.Contains("timeout"))
                return TimedOut;
            if (e is AuthenticationException) return NoSignIn;
            if (e is RequestFailedException || e is System.Net.Http.HttpRequestException
                || e is System.Net.Sockets.SocketException)
                return NoNetwork;
            // The game's own failures (a refused start and such) are already in plain words.
            return string.IsNullOrEmpty(e.Message) ? "Something went wrong. Try again." : e.Message;
        }
    }
}

// Stand-in for Unity Gaming Services' AuthenticationService (Unity.Services.Authentication): in-process sign-up and sign-in, accounts kept under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public sealed class AuthenticationService
    {
        private const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        private AuthenticationService()
        {
        }

        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public event Action SignedIn;
        public event Action<RequestFailedException> SignInFailed;
        public event Action SignedOut;

        public bool IsSignedIn { get; private set; }

        public string PlayerId { get; private set; }

        internal static string Folder => Path.Combine(Application.persistentDataPath, "UnityServices");

        private static string AccountsPath => Path.Combine(Folder, "accounts.json");

        private static string AnonymousPath => Path.Combine(Folder, "anonymous-player.txt");

        public async Task SignInAnonymouslyAsync()
        {
            EnsureCanSignIn();
            await Task.Yield();
            string playerId = File.Exists(AnonymousPath) ? File.ReadAllText(AnonymousPath).Trim() : string.Empty;
            if (playerId.Length == 0)
            {
                playerId = NewId(28);
                Directory.CreateDirectory(Folder);
                File.WriteAllText(AnonymousPath, playerId);
            }

            CompleteSignIn(playerId);
        }

        public async Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            EnsureCanSignIn();
            await Task.Yield();
            CheckParameters(username, password);
            Dictionary<string, Account> accounts = LoadAccounts();
            string key = username.ToLowerInvariant();
            if (accounts.ContainsKey(key))
            {
                Fail(AuthenticationErrorCodes.UsernameTaken, "Sign-up failed: That username is already taken.");
            }

            string salt = NewId(16);
            var account = new Account { PlayerId = NewId(28), Salt = salt, Hash = HashPassword(salt, password) };
            accounts[key] = account;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(AccountsPath, JsonConvert.SerializeObject(accounts, Formatting.Indented));
            CompleteSignIn(account.PlayerId);
        }

        public async Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            EnsureCanSignIn();
            await Task.Yield();
            CheckParameters(username, password);
            if (!LoadAccounts().TryGetValue(username.ToLowerInvariant(), out Account account) ||
                account.Hash != HashPassword(account.Salt, password))
            {
                Fail(AuthenticationErrorCodes.WrongUsernameOrPassword, "Sign-in failed: Invalid username or password.");
            }

            CompleteSignIn(account.PlayerId);
        }

        public void SignOut(bool clearCredentials = false)
        {
            if (clearCredentials && File.Exists(AnonymousPath))
            {
                File.Delete(AnonymousPath);
            }

            if (!IsSignedIn)
            {
                return;
            }

            IsSignedIn = false;
            PlayerId = null;
            SignedOut?.Invoke();
        }

        private void EnsureCanSignIn()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "Invalid state: Unity Services are not initialized.");
            }

            if (IsSignedIn)
            {
                throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "Invalid state: A player is already signed in.");
            }
        }

        private void CheckParameters(string username, string password)
        {
            // This stub accepts usernames of up to 64 characters, while Unity Authentication
            // limits them to 20.
            if (username == null || !Regex.IsMatch(username, @"^[A-Za-z0-9.\-@_]{3,64}$"))
            {
                Fail(AuthenticationErrorCodes.InvalidParameters, "Invalid parameters: Username must be 3 to 64 letters, digits or . - @ _.");
            }

            // Unlike Unity Authentication, this stub does not require a symbol in the password.
            if (password == null || password.Length < 8 || password.Length > 30 ||
                !Regex.IsMatch(password, "[A-Z]") || !Regex.IsMatch(password, "[a-z]") || !Regex.IsMatch(password, @"\d"))
            {
                Fail(AuthenticationErrorCodes.InvalidParameters, "Invalid parameters: Password needs 8 to 30 characters with upper case, lower case and a digit.");
            }
        }

        private void Fail(int code, string message)
        {
            var exception = new AuthenticationException(code, message);
            SignInFailed?.Invoke(exception);
            throw exception;
        }

        private void CompleteSignIn(string playerId)
        {
            PlayerId = playerId;
            IsSignedIn = true;
            SignedIn?.Invoke();
        }

        private static Dictionary<string, Account> LoadAccounts()
        {
            return File.Exists(AccountsPath)
                ? JsonConvert.DeserializeObject<Dictionary<string, Account>>(File.ReadAllText(AccountsPath)) ?? new Dictionary<string, Account>()
                : new Dictionary<string, Account>();
        }

        private static string HashPassword(string salt, string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));
        }

        private static string NewId(int length)
        {
            var id = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                id.Append(IdChars[RandomNumberGenerator.GetInt32(IdChars.Length)]);
            }

            return id.ToString();
        }

        private sealed class Account
        {
            public string PlayerId;
            public string Salt;
            public string Hash;
        }
    }
}

// Replacement of the maker's library Telvovio.General: the interfaces of the sign-in service (OAuth).
using System;

namespace Telvovio.General
{
    public enum OAuthService
    {
        POP3,
        MailSMTP
    }

    public enum OAuthServiceProvider
    {
        Microsoft
    }

    public interface IPasswordSecret : IDisposable
    {
        string Secret { get; }
    }

    /// <summary>An access token; its text never shows in ToString.</summary>
    public sealed class OAuthTokenSecret : IPasswordSecret
    {
        public OAuthTokenSecret(string secret)
        {
            Secret = secret;
        }

        public string Secret { get; private set; }

        public void Dispose()
        {
            Secret = null;
        }

        public override string ToString() => "OAuthTokenSecret(***)";
    }

    public interface IGOAuthTokenProvider
    {
        OAuthTokenSecret NegotiateAccessToken();
    }

    public interface IGOAuthTokenProviderFactory
    {
        IGOAuthTokenProvider CreateByProfile(OAuthService service, GString profile);
    }

    public interface IGOAuthProfile
    {
        OAuthServiceProvider ServiceProvider { get; }
    }

    public interface IGOAuthTokenStorage
    {
        void InvalidateToken(OAuthTokenSecret token);
    }

    public interface IGOAuthRuntime
    {
        IGOAuthProfile LoadProfile(GString profile);
        IGOAuthTokenStorage TokenStorage { get; }
    }
}

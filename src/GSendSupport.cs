/*
 * Keeps an obsolete static entry point that forwards sender creation to
 * GMailSenderCore.CreateClientSender.
 */
using System;
using Telvovio.General;
using Telvovio.General.IX509Certificates;
using Telvovio.General.ApplicationInterface;
using Telvovio.Support.Security;

namespace Telvovio.Support.Mail
{
  /// <summary> Connection to mail server - program part</summary>
  [Obsolete("Použijte standardní GMailSender.CreateClientSender()")]
  public static class GSendSupport
  {
    /// <summary> Create send object </summary>
    [Obsolete("Použijte standardní GMailSender.CreateClientSender()")]
    public static IGSender CreateSender(IGMailInfo mailInfo, IntPtr handle, IGSessionInfo sessionInfo)
    {
      // The three arguments are passed through unchanged, and the created sender is returned as
      // is.
      return GMailSenderCore.CreateClientSender(mailInfo, handle, sessionInfo);
    }
  }
}

using System.IO;
using System.Text;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
   /// <summary>
   /// trida s pomocnymi metodami pro debugovani funkci modulu GMailSender
   /// </summary>
   internal static class GMailSenderDebug
   {
      /// <summary>
      /// Ulozeni aktualniho mimebuilderu do souboru
      /// </summary>
      /// <param name="ToFileConfig">nastaveni pro ukladani</param>
      /// <param name="builder">builder s mime daty</param>
      internal static void DoSaveToFile(GMimeToFileConfig ToFileConfig, GMimeBuilder builder)
      {
         // An existing file is deleted only when overwrite is allowed; otherwise this throws
         // before anything is written.
         if (File.Exists(ToFileConfig.DestFileName))
         {
            if (ToFileConfig.CanOverwite)
            {
               File.Delete(ToFileConfig.DestFileName);
            }
            else
            {
               throw new System.Exception("Destination file already exists");
            }
         }
         string mimeStr = builder.GenerateContent(true);
         // The content is written as ASCII, so characters outside ASCII do not survive.
         GIOSupport.BytesToFile(Encoding.ASCII.GetBytes(mimeStr), ToFileConfig.DestFileName);
      }
   }
}

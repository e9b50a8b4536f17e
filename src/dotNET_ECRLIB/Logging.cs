/*
 * Appends a line stamped with the current time to fname when the log flag is 1, opening the file
 * (created if missing) and closing it again on each call.
 */
using System;
using System.IO;
using System.Data ;
using dotNET_ECRLIB;
using System.Text;


namespace dotNET_ECRLIB
{
   public class Logging
    {
       public void WriteLog_1(int log, string txt, string fname)
       {
           if (log != 1)
               return;
          string SLOG_Msg = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.FFF") + ": " + txt + "\n";

           FileStream f1 = File.Open(fname, FileMode.Append);
           if (f1 != null) 
           {
                   // ASCII encoding yields one byte per character, so the string length equals the
                   // byte count; non-ASCII characters are written as '?'.
                   f1.Write(String2Bytes(SLOG_Msg), 0, SLOG_Msg.Length);

                f1.Flush();
				f1.Close(); 
           }
			}
       private byte[] String2Bytes( string s )
		{
			return System.Text.Encoding.ASCII.GetBytes( s );
		}
    }

}

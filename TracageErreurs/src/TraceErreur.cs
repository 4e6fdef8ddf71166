/*
 * Appends timestamped entries to one log file in a fixed configuration directory, through three
 * static overloads: an exception, an exception plus an extra line, or a plain message. Each call
 * first checks the file's size and deletes it once it exceeds 10,000,000 bytes, so the log
 * restarts instead of growing without bound. It then opens the file for appending, writes the
 * entry and a dashed separator, and closes it. Errors while checking, deleting or writing the file
 * are swallowed, so file problems don't reach the caller.
 */
using System;
using System.IO;

namespace TracageErreurs
{


	public class TraceErreur
	{                
		private static string répertoireConfig=@"C:\eden_config\";
		/// <summary>
		/// Static initializers run in textual order, so répertoireConfig must stay above this
		/// field, or the path would become just traces.log relative to the current directory.
		/// </summary>
		private static string fichierErreurLog=répertoireConfig + @"traces.log";
                
                public static void TracerErreur(Exception ex)
		{        
			string date, heure, message, source, méthode, pile, aide;   
			
			// Two separate DateTime.Now reads are formatted with the current culture, so the
			// header follows the machine's regional settings.
			date = DateTime.Now.ToShortDateString();
			heure = DateTime.Now.ToLongTimeString();
			
			message = "Message d'erreur : " + ex.Message;                                               
			source = "Source de l'erreur : " + ex.Source;
			méthode = "Erreur rencontrée dans : " + ex.TargetSite;
			pile = "Pile : " + ex.StackTrace;
			aide = "Aide : " + ex.HelpLink;
                        
                        try
                        {
                              // Length throws FileNotFoundException when the log doesn't exist
                              // yet; the outer catch absorbs it, so a first call goes straight on
                              // to create the file.
                              FileInfo fi=new FileInfo(fichierErreurLog);
                              
                              // The check runs before writing, so the file can pass the limit by
                              // one entry. At 10,000,001 bytes it is deleted and this entry starts
                              // a new file; at exactly 10,000,000 it is kept.
                              if(fi.Length>10000000)
                              {
                                    try
                                    {
                                          fi.Delete();
                                    }
                                    catch { }
                              }
                        }
                        catch { }
				try
				{
					// Passing true appends, creating the file if needed, but not the directory;
					// without C:\eden_config\ this throws and the entry is lost silently.
					StreamWriter sw = new StreamWriter(fichierErreurLog, true);
					
					sw.WriteLine(date + " " + heure + " : ");
					sw.WriteLine(message);
					sw.WriteLine(source);
					sw.WriteLine(méthode);
					sw.WriteLine(pile);
					sw.WriteLine(aide);
					sw.WriteLine("-----------------------------------------------------------------------------");
					sw.Close();
				}
				catch {}
		}


		/// <summary>
		/// Writes the same record as the one-argument overload, with requete on its own line after
		/// the help link.
		/// </summary>
		public static void TracerErreur(Exception ex, string requete)
		{        
			string date, heure, message, source, méthode, pile, aide;   
			
			date = DateTime.Now.ToShortDateString();
			heure = DateTime.Now.ToLongTimeString();
			
			message = "Message d'erreur : " + ex.Message;                                               
			source = "Source de l'erreur : " + ex.Source;
			méthode = "Erreur rencontrée dans : " + ex.TargetSite;
			pile = "Pile : " + ex.StackTrace;
			aide = "Aide : " + ex.HelpLink;
                        
                        try
                        {
                              FileInfo fi=new FileInfo(fichierErreurLog);
                              
                              if(fi.Length>10000000)
                              {
                                    try
                                    {
                                          fi.Delete();
                                    }
                                    catch { }
                              }
                        }
                        catch { }

				try
				{
					StreamWriter sw = new StreamWriter(fichierErreurLog, true);
					
					sw.WriteLine(date + " " + heure + " : ");
					sw.WriteLine(message);
					sw.WriteLine(source);
					sw.WriteLine(méthode);
					sw.WriteLine(pile);
					sw.WriteLine(aide);
					sw.WriteLine(requete);
                                    sw.WriteLine("-----------------------------------------------------------------------------");
					sw.Close();
				}
				catch {}
		}




                /// <summary>
                /// Logs free text with no exception details, using the same file and size check.
                /// </summary>
                public static void TracerErreur(string message)
                {        
                      string date, heure, msg;
                      
                      date = DateTime.Now.ToShortDateString();
                      heure = DateTime.Now.ToLongTimeString();
                      
                      msg = "Message : " + message;                                               
                      
                      try
                      {
                            FileInfo fi=new FileInfo(fichierErreurLog);
                            
                            if(fi.Length>10000000)
                            {
                                  try
                                  {
                                        fi.Delete();
                                  }
                                  catch { }
                            }
                      }
                      catch { }
                      
                      try
                      {
                            StreamWriter sw = new StreamWriter(fichierErreurLog, true);

                            sw.WriteLine(date + " " + heure + " : ");
                            sw.WriteLine(msg);
                            sw.WriteLine("-----------------------------------------------------------------------------");
                            sw.Close();
                      }
                      catch {}
                            }
			}
                      
                      

}

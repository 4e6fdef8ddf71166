// Stand-in for SmoApplication of the SQL Server management objects library (SMO), which does not
// restore here. Only EnumAvailableSqlServers is written: like the real one it asks the SQL Server
// Browser service (UDP 1434) of the network and of this machine which instances exist.
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Microsoft.SqlServer.Management.Smo
{
    public class SmoApplication
    {
        private const int PortBrowser = 1434;
        private const byte ClntBcastEx = 0x02;
        private const byte ClntUcastEx = 0x03;
        private const byte SvrResp = 0x05;
        private const int AttenteMs = 1500;

        /// <summary>
        /// Liste des instances SQL Server qui répondent au service Browser : colonnes Name, Server,
        /// Instance (vide pour l'instance par défaut), IsClustered, Version, IsLocal.
        /// localOnly : n'interroge que cette machine.
        /// </summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            DataTable table = new DataTable("SqlServers");
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Server", typeof(string));
            table.Columns.Add("Instance", typeof(string));
            table.Columns.Add("IsClustered", typeof(bool));
            table.Columns.Add("Version", typeof(string));
            table.Columns.Add("IsLocal", typeof(bool));
            table.PrimaryKey = new DataColumn[] { table.Columns["Name"] };

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                Envoyer(socket, ClntUcastEx, IPAddress.Loopback);
                if (!localOnly)
                {
                    socket.EnableBroadcast = true;
                    Envoyer(socket, ClntBcastEx, IPAddress.Broadcast);
                }

                byte[] tampon = new byte[65535];
                DateTime fin = DateTime.UtcNow.AddMilliseconds(AttenteMs);
                int reste;
                while ((reste = (int)(fin - DateTime.UtcNow).TotalMilliseconds) > 0)
                {
                    if (!socket.Poll(reste * 1000, SelectMode.SelectRead))
                    {
                        break;
                    }
                    EndPoint source = new IPEndPoint(IPAddress.Any, 0);
                    int n;
                    try
                    {
                        n = socket.ReceiveFrom(tampon, ref source);
                    }
                    catch (SocketException)
                    {
                        continue; // ICMP « port inaccessible » d'une requête précédente
                    }
                    if (n < 3 || tampon[0] != SvrResp)
                    {
                        continue;
                    }
                    int longueur = Math.Min(tampon[1] | (tampon[2] << 8), n - 3);
                    AjouterInstances(table, Encoding.ASCII.GetString(tampon, 3, longueur));
                }
            }
            return table;
        }

        private static void Envoyer(Socket socket, byte requête, IPAddress adresse)
        {
            try
            {
                socket.SendTo(new byte[] { requête }, new IPEndPoint(adresse, PortBrowser));
            }
            catch (SocketException)
            {
                // pas de réseau (ou broadcast refusé) : on garde les autres réponses
            }
        }

        // Réponse : "ServerName;X;InstanceName;Y;IsClustered;No;Version;V;tcp;1433;;" répété,
        // chaque instance se terminant par ";;".
        private static void AjouterInstances(DataTable table, string texte)
        {
            foreach (string bloc in texte.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] champs = bloc.Split(';');
                string serveur = "", instance = "", clustered = "", version = "";
                for (int i = 0; i + 1 < champs.Length; i += 2)
                {
                    switch (champs[i].ToLowerInvariant())
                    {
                        case "servername": serveur = champs[i + 1]; break;
                        case "instancename": instance = champs[i + 1]; break;
                        case "isclustered": clustered = champs[i + 1]; break;
                        case "version": version = champs[i + 1]; break;
                    }
                }
                if (serveur.Length == 0)
                {
                    continue;
                }
                if (string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                {
                    instance = "";
                }
                string nom = instance.Length > 0 ? serveur + "\\" + instance : serveur;
                if (table.Rows.Find(nom) == null)
                {
                    table.Rows.Add(nom, serveur, instance,
                        string.Equals(clustered, "Yes", StringComparison.OrdinalIgnoreCase), version,
                        string.Equals(serveur, Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
    }
}

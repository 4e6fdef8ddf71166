/*
 * Checks how Réseau_IP splits its argument into an address and a port, and how its TCP link
 * behaves. The link tests listen on loopback on a port the system picks, point a network at it,
 * then play the unit by accepting the connection and resetting it or closing its sending side.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Communication;
using Xunit;

public class ReseauIPTests
{
    /// <summary>
    /// Unlike Outils.Champ, this looks only at fields declared on Réseau_IP itself.
    /// </summary>
    private static object Champ(object o, string nom)
    {
        return typeof(Réseau_IP).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void LArgumentDonneAdresseNormaliséeEtPort()
    {
        // The leading zeros of each group are dropped (001 gives 1, 010 gives 10), the part after
        // the dash gives port 10002, and the trailing underscore is ignored.
        Réseau_IP réseau = new Réseau_IP("r", 1, "192.168.001.010-10002_", TypeRéseau.IP);
        Assert.Equal("192.168.1.10", Champ(réseau, "adresseIP"));
        Assert.Equal(10002, Champ(réseau, "portIP"));
    }

    [Fact]
    public void UnArgumentChangéSeLitCommeÀLaCréation()
    {
        Réseau_IP réseau = new Réseau_IP("r", 1, "127.0.0.1", TypeRéseau.IP);
        // Setting the argument after construction must parse it again, here checked through the
        // serverIP field.
        réseau.ArgumentRéseau = "192.168.001.010-10002_";
        Assert.Equal("192.168.1.10", Champ(réseau, "serverIP").ToString());
        Assert.Equal(10002, Champ(réseau, "portIP"));
    }

    [Fact]
    public void SansTiretLePortParDéfautEstGardé()
    {
        Réseau_IP réseau = new Réseau_IP("r", 1, "127.0.0.1", TypeRéseau.IP);
        Assert.Equal("127.0.0.1", Champ(réseau, "adresseIP"));
        // With no dash in the argument, the port stays 10001.
        Assert.Equal(10001, Champ(réseau, "portIP"));
    }

    private static Réseau_IP Relier(TcpListener écoute)
    {
        écoute.Start();
        // Port 0 asks the system for a free port, so the real one is read back from the listener.
        return new Réseau_IP("r", 1, "127.0.0.1-" + ((IPEndPoint)écoute.LocalEndpoint).Port, TypeRéseau.IP);
    }

    [Fact]
    public void UnDélaiDonnéAvantLOuvertureVautPourLaLiaison()
    {
        TcpListener écoute = new TcpListener(IPAddress.Loopback, 0);
        Réseau_IP réseau = Relier(écoute);
        try
        {
            // The delay is set before the link opens and must reach the TcpClient's
            // ReceiveTimeout.
            réseau.TimeOut = 5000;
            Assert.True(réseau.OuvrirCommunication());
            Assert.Equal(5000, ((TcpClient)Champ(réseau, "socket")).ReceiveTimeout);
        }
        finally { réseau.FermerCommunication(); écoute.Stop(); }
    }

    [Fact]
    public void UneLiaisonCoupéeParLaCentraleEstFermée()
    {
        TcpListener écoute = new TcpListener(IPAddress.Loopback, 0);
        Réseau_IP réseau = Relier(écoute);
        try
        {
            Assert.True(réseau.OuvrirCommunication());
            // The unit drops the connection (reset) before the frame goes.
            Socket s = écoute.AcceptSocket();
            // A zero linger timeout makes Close send a reset instead of a normal close.
            s.LingerState = new LingerOption(true, 0);
            s.Close();
            // Gives the reset time to reach the client side before the send.
            Thread.Sleep(200);
            // Creating a centrale reads the configuration file, so it is written first.
            Outils.EcrireConnexion("", "travail");
            Centrale centrale = CentraleProvider.GetCentrale(TypeCentrale.C4Plus, réseau, 3, 1);
            ArrayList reponse = new ArrayList();
            // The send of a 23-byte frame fails, and the network must then report its socket
            // closed.
            Assert.False(réseau.EmettreTrame(new ArrayList(new byte[23]), ref reponse, centrale, 0));
            Assert.False(réseau.EstSocketOuvert);
        }
        finally { réseau.FermerCommunication(); écoute.Stop(); }
    }

    [Fact]
    public void UneLigneDuChargeurSansRéponseÉchoue()
    {
        TcpListener écoute = new TcpListener(IPAddress.Loopback, 0);
        Réseau_IP réseau = Relier(écoute);
        try
        {
            Assert.True(réseau.OuvrirCommunication());
            // The unit ends its side of the connection without answering the line.
            Socket s = écoute.AcceptSocket();
            // The client reads end of stream with no reply, so the text send must return false.
            s.Shutdown(SocketShutdown.Send);
            ArrayList reponse = new ArrayList();
            Assert.False(réseau.EmettreTrame("S00300001FC", ref reponse));
            s.Close();
        }
        finally { réseau.FermerCommunication(); écoute.Stop(); }
    }
}

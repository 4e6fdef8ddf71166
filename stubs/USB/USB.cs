// Stand-in for the driver library of the USB adapter to the panel bus (VID 04D8, PID 4401).
// The adapter cannot be had here: each device n is reached instead over TCP at the address that
// the environment variable USB_PERIPHERIQUE_<n> gives ("host:port", on this machine the panel
// stand-in's port on 127.0.0.1). Only the members that Réseau_USB calls are written.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace USB
{
    public class USB
    {
        private TcpClient client;
        private NetworkStream flux;

        /// <summary>Opens device n; false when no address is set for it or nothing answers there.</summary>
        public bool UsbInit(int vid, int pid, short device)
        {
            CloseUSB();
            string adresse = Environment.GetEnvironmentVariable("USB_PERIPHERIQUE_" + device);
            if (vid != 0x04D8 || pid != 0x4401 || string.IsNullOrEmpty(adresse)) return false;
            try
            {
                int sep = adresse.LastIndexOf(':');
                client = new TcpClient(adresse.Substring(0, sep), int.Parse(adresse.Substring(sep + 1)));
                flux = client.GetStream();
                return true;
            }
            catch (Exception) { CloseUSB(); return false; }
        }

        public void CloseUSB()
        {
            if (client != null) client.Close();
            client = null;
            flux = null;
        }

        /// <summary>Text line (loader): sends it and hands back what arrives first.</summary>
        public bool CommandeC485FX(string hex, ref ArrayList rep, int device)
        {
            return CommandeC485FX(hex, ref rep, device, 0x00, 0, false, true, 0, 0);
        }

        /// <summary>
        /// Sends the bytes of the hex frame, waits pauseMs, then reads the reply: up to endByte (when
        /// not 0) or, unless readToEndByte, expectedLen bytes at most; a text line takes what arrives
        /// first. The reply
        /// bytes go into rep as boxed bytes, raw.
        /// </summary>
        public bool CommandeC485FX(string hex, ref ArrayList rep, int device, int endByte, int pauseMs, bool readToEndByte, bool textLine, int expectedLen, int timeoutMs)
        {
            rep.Clear();
            if (flux == null) return false;
            try
            {
                byte[] octets = new byte[hex.Length / 2];
                for (int i = 0; i < octets.Length; i++)
                    octets[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                while (flux.DataAvailable) flux.ReadByte();
                flux.Write(octets, 0, octets.Length);
                if (pauseMs > 0) Thread.Sleep(pauseMs);
                client.ReceiveTimeout = timeoutMs > 0 ? timeoutMs : 2000;
                do
                {
                    int b = flux.ReadByte();
                    if (b < 0) return false;
                    rep.Add((byte)b);
                    if (textLine && !flux.DataAvailable) break;
                    if (!textLine && endByte != 0 && b == endByte && rep.Count > 1) break;
                } while (readToEndByte || textLine || rep.Count < expectedLen);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}

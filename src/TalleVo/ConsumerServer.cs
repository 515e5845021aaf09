/*
 * Connects out to the given IP and port, then serves byte frames to that peer on a background
 * task. A producer hands over the latest frame through PrepareTransmition, which stores it and
 * raises the transmit flag. The transmit loop waits for that flag, writes the frame with a length
 * prefix, then reads one byte from the peer to decide what to do next: 250 asks for another frame
 * and 200 stops the loop. Status and errors are reported as PropertyChanged events whose name is a
 * comma-separated string beginning with "stop" or "error".
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.ComponentModel;
using System.IO;

using SenseLib.Utils;

namespace TalleVo
{
    class ConsumerServer : INotifyPropertyChanged
    {
        private NetworkStream netStream;
        private Socket s;
        /// <summary>
        /// Keeps the transmit loop running; only a 200 byte from the peer sets it to false.
        /// </summary>
        private bool isAlive;
        
        public event PropertyChangedEventHandler PropertyChanged;

        public int serverID;
        //sensor Type
        SensorType sensorType;
        
        //for transmition
        private byte[] data;
        /// <summary>
        /// Set by PrepareTransmition and cleared by the transmit loop when it takes the stored
        /// frame.
        /// </summary>
        private bool transmit;
        private readonly object lockData;

        public ConsumerServer(IPAddress IP, int port, SensorType sensorT, int id)
        {
            s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            isAlive = true;
            serverID = id;
            sensorType = sensorT;

            data = null;
            transmit = false;
            lockData = new object();

            try
            {
                IPEndPoint EPhost = new IPEndPoint(IP, port);
                s.Connect(EPhost);

                netStream = new NetworkStream(s, true); //closing the stream closes the socket

                // The transmit loop starts only if the connection succeeds; on a SocketException
                // an "error,init,id,message" event is raised and the socket is closed instead.
                Task.Run(() => TransmitBytes());
            }
            catch (SocketException e)
            {
                OnPropertyChanged("error,init," + serverID + "," + e.Message );
                Console.WriteLine("ConsumerServer: " + e.Message);
                s.Close();
            }
        }

        private void OnPropertyChanged(string args)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(args));
            }
        }

        /// <summary>
        /// Only replaces the pending frame, so a frame set twice before the loop takes it is
        /// overwritten and only the latest one is sent.
        /// </summary>
        public void PrepareTransmition(byte[] byteData)
        {
            data = byteData;
            transmit = true;
        }

        private void TransmitBytes()
        {
            try
            {
                // sent starts true, so the first pass acts as if 250 had been received and sends a
                // frame without waiting for a request; every later pass reads one byte from the
                // peer.
                bool sent = true;
                int receivedMessage;
                using (BinaryReader reader = new BinaryReader(netStream))
                {
                    while (isAlive)
                    {
                        if(sent)
                        {
                            receivedMessage = 250;
                            sent = false;
                        }
                        else
                        {
                            receivedMessage = reader.ReadByte();
                        }
                        
                        switch (receivedMessage)
                        {
                            case 250: //only a frame request waits for the next frame
                                // Polls every millisecond and blocks until PrepareTransmition has
                                // stored a frame.
                                while (!transmit)//data not ready
                                {
                                    System.Threading.Thread.Sleep(1);
                                }

                                transmit = false;
                                var copiedFrame = Serialization.DeepCopy(data);
                                // The frame goes out as a 4-byte length followed by the bytes, so
                                // a 1000-byte frame takes 1004 bytes on the wire.
                                byte[] sizeByte = System.BitConverter.GetBytes(copiedFrame.Length);

                                netStream.Write(sizeByte, 0, 4); //escrever int em 4 bytes
                                netStream.Write(copiedFrame, 0, copiedFrame.Length);

                                break;
                            // 200 raises "stop,id" and ends the loop after this pass; any other
                            // byte is ignored and the next byte is read.
                            case 200:
                                OnPropertyChanged("stop,"+ serverID);
                                isAlive = false;
                                break;
                            default: 
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed read when the peer closes, ends the loop and
                // is reported as "error,transmit,id,message".
                OnPropertyChanged("error,transmit,"+ serverID + "," + e.Message);
                Console.WriteLine("TransmitBytes @ ConsumerServer: " + e.Message);
            }
        }
    } //close class
} //close namespace

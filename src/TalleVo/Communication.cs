using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;

using System.IO;

using SenseLib.Utils;

namespace TalleVo
{
    /// <summary>
    /// Listens for clients and runs one reader task per accepted socket. Results reach listeners as
    /// comma-separated PropertyChanged names that they must parse.
    /// </summary>
    class Communication : INotifyPropertyChanged
    {
        private TcpListener tcpLsn;
        private List<Socket> soc;
        private List<int> socId; //socket identification based on connection order

        public Dictionary<SensorType, int> availableDevices; 

        private Dictionary<SensorType, bool> selection;
        public Dictionary<SensorType, bool> Selection
        {
            get
            {
                return selection;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string args)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(args));
            }
        }

        public Communication(int port)
        {
            soc = new List<Socket>();
            socId = new List<int>();

            //Starts listening to connections
            tcpLsn = new TcpListener(IPAddress.Any, port);
            tcpLsn.Start();

            // The accept loop runs on the thread pool, so the constructor returns right after
            // Start.
            Task.Run(() => WaitingForClients());
        }

        /// <summary>
        /// Endless method that waits and accepts each new client
        /// It creates a new socket for that client and a new task to run a readSocket loop
        /// </summary>
        private void WaitingForClients()
        {
            //Endless loop
            int index = 0; //temporary ID for each socket
            while (true)
            {
                Socket s = this.tcpLsn.AcceptSocket(); //wait for new clients
                // This per-iteration copy keeps each reader bound to its own id rather than to the
                // shared counter.
                int Id = index;
                soc.Add(s);
                // Both lists are appended in the same order, so an id is also the socket's
                // position in soc.
                socId.Add(index); //temporary id for each socket depending on connection order

                Task.Run(() => ReadSocket(Id));//start reading from the new socket

                Console.WriteLine("Client " + (index) + " Connected");
                index++;
            }
        }

        /// <summary>
        /// Sends a message to a specific client
        /// </summary>
        public void sendMessage(object msg, int id)
        {
            NetworkStream ns = new NetworkStream(soc[id]);
            byte[] buffer;

            buffer = Serialization.Serialize(msg);
            byte[] size = BitConverter.GetBytes(buffer.Length);

            // Each message is framed as a 4-byte length followed by the serialized body.
            ns.Write(size, 0, 4); //escrever int em 4 bytes
            ns.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Endless method for reading information sent by a client
        /// </summary>
        /// <param name="id"></param>
        private void ReadSocket(int id)
        {
            bool isReading = true;

            using (NetworkStream netStream = new NetworkStream(soc[id]))
            using (BinaryReader reader = new BinaryReader(netStream))
            {
                while (isReading)
                {
                    try
                    {
                        //Creating a new client info array
                        int size;
                        byte[] buffer;

                        //Check communication type
                        int commType = reader.ReadInt32();
                        switch (commType)
                        {
                            case 100: //device selection

                                size = reader.ReadInt32();
                                buffer = reader.ReadBytes(size);

                                selection = Serialization.Deserialize<Dictionary<SensorType, bool>>(buffer);
                                OnPropertyChanged("selection," + id);
                                break;
                            case 101: //confirms available sensors

                                size = reader.ReadInt32();
                                buffer = reader.ReadBytes(size);
                                string clientName = Serialization.Deserialize<string>(buffer);

                                size = reader.ReadInt32();
                                buffer = reader.ReadBytes(size);
                                // This needs one entry per available device, in type order.
                                // availableDevices must hold a key for every SensorType.
                                int[] availableSensorTypes = Serialization.Deserialize<int[]>(buffer);

                                int index = 0;
                                for (int sensorType = 0; sensorType < SensorUtils.EnumSensors(); sensorType++)
                                {
                                    //if we have sensors of that type available
                                    for (int child = 0; child < availableDevices[(SensorType)sensorType]; child++)
                                    {

                                        //Create string with all data and send to Server View
                                        OnPropertyChanged("confirmation," + clientName + "," + ((IPEndPoint)soc[id].RemoteEndPoint).Address + "," + availableSensorTypes[index] + "," + sensorType + "," + child);
                                        index++;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Only end of stream or a lost connection stops reading. Any other error
                        // is logged and the loop reads the next command.
                        if (e is EndOfStreamException || soc[id].Connected == false)
                        {
                            soc[id].Dispose();
                            isReading = false;
                            System.Console.WriteLine("ReadSocket @ Communication: Closing client " + id);
                        }

                        System.Console.WriteLine("ReadSocket @ Communication: " + e.Message);
                    }
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Sockets;

using SenseLib.Utils;

namespace TalleVo
{
    /// <summary>
    /// One remote PC. It keeps a control connection to the PC and drives it with single command
    /// bytes: 0 asks for the time, 1 sends the name, 2 asks for sensors, 3 announces servers, 4
    /// opens one server and 5 is the keep-alive.
    /// </summary>
    class ClientPC
    {
        private NetworkStream netStream;
        private Socket s;

        //PC handling
        private int port; //base port for sensor servers
        public IPAddress IP { get; private set; }
        public TimeSpan TimeDifference { get; private set; } //time dif when compared to server time
        public string Name { get; private set; } //name of the client PC
        public int Index { get; private set; }
        public bool IsConnected { get; private set; }

        //Sensor server handling
        public SensorServer[] Servers { get; private set; }
        public Dictionary<SensorType, int> AvailableSensors { get; private set; } //available sensors at the PC

        public string Error { get; private set; } //Error text in case the pc is lost connection

        //Parameters for each sensor
        private Dictionary<string, string>[] Parameters;

        public byte ClientCPU { get; private set; }

        public ClientPC(IPAddress IP, int port, int index, string name, Dictionary<string, string>[] param)
        {
            this.IP = IP;
            this.port = port;
            this.Name = name;
            this.Index = index;
            IsConnected = false;
            Error = "";

            Parameters = param;
            AvailableSensors = new Dictionary<SensorType, int>();

            ClientCPU = 0;
        }

        public void UpdateIP(IPAddress IP)
        {
            this.IP = IP;
        }

        /// <summary>
        /// Updates name of the client to be displayed
        /// </summary>
        /// <param name="name"></param>
        public void UpdateName(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Connects to the client PC at predefined port.
        /// The client sends his name and requests the sensors that are available at that PC for data acquisition (to be displayed on the server GUI)
        /// Sets the IsConnected variable to 'true' if connection is successful, false otherwise
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Connect(Dictionary<SensorType, int> SelectedDevices)
        {
            return await Task.Run(async () =>
           {
               try
               {
                   // The control connection always uses port 7001. The port field is only the base
                   // port for the sensor servers created in CreateServers.
                   IPEndPoint EPhost = new IPEndPoint(IP, 7001); //connection port

                   s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp); //a closed socket cannot connect again
                   s.Connect(EPhost); //connection wait
                   netStream = new NetworkStream(s);

                   // This is set before the name is sent and the sensors are fetched. If either
                   // step throws, the catch sets it back to false.
                   IsConnected = true;

                   //Send host name
                   netStream.WriteByte(1);
                   byte[] clientNameByte = Serialization.Serialize(Name);
                   clientNameByte = Serialization.PackageMessage(clientNameByte);
                   netStream.Write(clientNameByte, 0, clientNameByte.Length);

                   //Obtain available sensor accronyms
                   await GetSensors(SelectedDevices, Parameters);

                   return true;
               }
               catch (Exception e)
               {
                   try
                   {
                       s.Close();
                   }
                   catch (Exception) //if connection fails (i.e. board is off) no socket exists and needs to be closed
                   { }
                   IsConnected = false;
                   Error = e.Message;

                   System.Console.WriteLine("ClientPC: " + e.Message);
                   return false;
               }
           });
            
        }

        /// <summary>
        /// Disconnects from the client PC; shuts down the socket and stream
        /// </summary>
        public void Disconnect()
        {
            try
            {
                netStream.Close();
                netStream = null;
                s.Close();
                IsConnected = false;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ClientPC: " + e.Message);
            }
        }

        /// <summary>
        /// Send type of sensors to initialize and available sensors are also returned
        /// </summary>

        public async Task GetSensors(Dictionary<SensorType, int> SelectedDevices, Dictionary<string, string>[] Parameters)
        {
            await Task.Run(() =>
          {
              //Calculate average time difference between server and client
              //SEND Request for time difference before obtaining available sensors
              #region Synchronize time
              List<Int64> timeMeasures = new List<Int64>(5);
              MeasureTimeDifference(); //remote call doesnt work on first try, need to make a "dummy" call
              for (int i = 0; i < 5; i++)
              {
                  // The result is the average of five offsets in ticks. For example, offsets of
                  // 10, 12, 11, 9 and 13 ms average to 11 ms. Casting the double average back to
                  // Int64 truncates any fraction of a tick.
                  timeMeasures.Add(MeasureTimeDifference().Ticks);
                  System.Threading.Thread.Sleep(150);//let messages arrive so they dont jam at the send location
              }
              TimeDifference = new TimeSpan((Int64)timeMeasures.Average());
              #endregion
              //SEND Request for available sensors
              netStream.WriteByte(2);
              
              byte[] sensorsDict = Serialization.Serialize(SelectedDevices);
              sensorsDict = Serialization.PackageMessage(sensorsDict);
              netStream.Write(sensorsDict, 0, sensorsDict.Length);

              byte[] sensorsParam = Serialization.Serialize(Parameters);
              sensorsParam = Serialization.PackageMessage(sensorsParam);
              netStream.Write(sensorsParam, 0, sensorsParam.Length);

              //return available SENSOR accronyms
              byte[] buffer;
              // The reader is not disposed, because disposing a BinaryReader also closes
              // netStream.
              BinaryReader reader = new BinaryReader(netStream);

              int size = reader.ReadInt32();
              // A reply size of zero or less leaves AvailableSensors as it was. On the first
              // connect that is the empty dictionary from the constructor.
              if (size > 0)
              {
                  buffer = reader.ReadBytes(size);
                  AvailableSensors = Serialization.Deserialize<Dictionary<SensorType, int>>(buffer);
              }
          });
            
        } //close method

        /// <summary>
        /// Calculates the difference in time for the two PCs
        /// </summary>
        private TimeSpan MeasureTimeDifference()
        {
            // Not disposed, for the same reason: disposing it would close netStream.
            BinaryReader reader = new BinaryReader(netStream);
            //gets the moment in between both syncs, assuming symmetrical communications_________________
            DateTime immediateTime = DateTime.UtcNow; //UTC time has no daylight savings issues
            //______________________________________________________________________________________________

            //ask client time (will cause delay in the request)
            netStream.WriteByte(0);

            int size = reader.ReadInt32();
            byte[] dataByte = reader.ReadBytes(size);
            DateTime localTime = Serialization.Deserialize<DateTime>(dataByte);

            // This is the midpoint between sending the request and receiving the reply. For
            // example, if the reply arrives 40 ms after the request, the midpoint is 20 ms after
            // the request. A positive result means this PC's local time is ahead of the client's
            // reported time.
            DateTime immediateTimeUTC = immediateTime.AddTicks((DateTime.UtcNow.Ticks - immediateTime.Ticks) / 2);
            DateTime immediateTimeLocalTime = immediateTimeUTC.ToLocalTime(); //keep in mind that server time at this point is not the actual (next request is)
            
            //calculate difference in time
            return immediateTimeLocalTime - localTime;
        }

        /// <summary>
        /// Every SensorType value from 0 to EnumSensors()-1 must be a key in devices, or the
        /// indexer throws. The table must also have one list per type. Each created server adds (PC
        /// Index, server index) to the list of its type.
        /// </summary>
        public void CreateServers(Dictionary<SensorType, int> devices, object selection, Dictionary<string, string>[] parameters, ref List<Tuple<int, int>>[] table)
        {
            /* Creates a sensor server that is going to run in a different port from this one. Starts from chosen port and searches for next ports from there.
                Skips connections being used (usefull for when multiple clients in the same computer
             */
            int numberSensors = SensorUtils.SensorDictionaryCount(devices); //number of sensors
            // The array is sized for every requested sensor. Slots stay null when no port is left
            // or the client does not confirm.
            Servers = new SensorServer[numberSensors];

            //Tell client that we're going to use that many servers
            if(numberSensors > 0)
            {
                // Command 3 is sent only when at least one sensor is requested.
                netStream.WriteByte(3);

                byte[] dict = Serialization.Serialize(devices);
                dict = Serialization.PackageMessage(dict);
                netStream.Write(dict, 0, dict.Length);
            }
            
            List<int> connections = ConnectionInfo.GetConnections();
            int index = 0;
            for(int sensorType = 0; sensorType < SensorUtils.EnumSensors(); sensorType++)
            {
                // Three random candidate ports are drawn per device of this type. For example, 2
                // devices give 6 candidates in the range 1024–65535.
                int[] randomPorts = ConnectionInfo.GetRandomPort(3 * devices[(SensorType)sensorType], 1024, 65535); //get random ports for each type because some ports might be busy

                for (int i = 0 ; i < devices[(SensorType)sensorType] ; i++)
                { 
                    //Get server port
                    int serverPort = port + index;
                    int randomIndex = 0;
                    // Random candidates are also checked against the used ports. Once they are
                    // exhausted the port becomes -1, which is never in the list, so the loop ends.
                    while(connections.Contains(serverPort)) //busy port
                    {
                        if (randomIndex < randomPorts.Length)
                        {
                            serverPort = randomPorts[randomIndex];
                        }
                        else //no ports available
                        {
                            serverPort = -1;
                        }

                        randomIndex++;
                    }

                    if (serverPort == -1) //uh oh
                    {
                        // This leaves only the loop for this type. The remaining sensor types are
                        // still tried.
                        break;
                    }
                    // The port is recorded even if the client does not confirm, so no later sensor
                    // in this call reuses it.
                    connections.Add(serverPort);

                    //Sends Port (int), as Sensor type (int), as Children (int) and parameters (Dictionary)
                    netStream.WriteByte(4);
                    // The port and the sensor type are sent as 4-byte ints in host byte order, as
                    // BitConverter produces them.
                    netStream.Write(BitConverter.GetBytes(serverPort), 0, 4);
                    netStream.Write(BitConverter.GetBytes(sensorType), 0, 4);

                    byte[] param = Serialization.Serialize(parameters);
                    param = Serialization.PackageMessage(param);

                    netStream.Write(param, 0, param.Length);

                    BinaryReader reader = new BinaryReader(netStream);
                    byte receivedByte = reader.ReadByte(); //necessary for time delay, make sure the clients have their servers running

                    // Only a reply of 4 creates a server. Otherwise the index does not advance, so
                    // the next sensor reuses this slot and this port offset.
                    if (receivedByte == 4)
                    {
                        Servers[index] = new SensorServer(this.IP, serverPort, index, (SensorType)sensorType, i, selection); //remember client IP and create server
                        Servers[index].parentPCindex = Index;
                        table[sensorType].Add(Tuple.Create(Index, index));

                        System.Console.WriteLine("Created SensorServer @ port " + serverPort);
                        index++;
                    }
                }
            }
        }

        public void DeleteServers()
        {
            // This only drops the references. The sockets held by the SensorServer objects are not
            // closed here.
            Servers = null;
        }

        /// <summary>
        /// Sends keep alive message to client
        /// </summary>
        public void SendKeepAlive()
        {
            // This blocks until the client answers with one byte, which is stored as ClientCPU.
            netStream.WriteByte(5);
            BinaryReader reader = new BinaryReader(netStream);
            ClientCPU = reader.ReadByte();
        }
    }
}

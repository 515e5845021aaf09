// Stand-in for SenseLib's MongoDB classes (a MongoDB server cannot be had): the same BsonDocument
// collections, kept in a folder named by the database name, one file of BSON documents a collection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using SenseLib.DataFrames.Kinect;

namespace SenseLib.Utils.DataIO
{
    internal static class Collections
    {
        private static readonly object fileLock = new object();

        public static string PathOf(string database, string collection)
        {
            return Path.Combine(database, collection + ".bson");
        }

        public static void Append(string database, string collection, BsonDocument document)
        {
            var bytes = document.ToBson();
            lock (fileLock)
            {
                using (var stream = new FileStream(PathOf(database, collection), FileMode.Append, FileAccess.Write))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>Every document of the collection; none when it does not exist.</summary>
        public static List<BsonDocument> ReadAll(string database, string collection)
        {
            var documents = new List<BsonDocument>();
            byte[] bytes;
            lock (fileLock)
            {
                var path = PathOf(database, collection);
                if (!File.Exists(path)) return documents;
                bytes = File.ReadAllBytes(path);
            }
            for (int position = 0; position < bytes.Length;)
            {
                int length = BitConverter.ToInt32(bytes, position);
                documents.Add(BsonSerializer.Deserialize<BsonDocument>(bytes.AsSpan(position, length).ToArray()));
                position += length;
            }
            return documents;
        }

        public static void WriteAll(string database, string collection, List<BsonDocument> documents)
        {
            lock (fileLock)
            {
                using (var stream = new FileStream(PathOf(database, collection), FileMode.Create, FileAccess.Write))
                {
                    foreach (var document in documents)
                    {
                        var bytes = document.ToBson();
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }
    }

    public class DBWriter
    {
        public const string BandPersonCollection = "BandPersonRelation";

        private readonly string database;
        private readonly Logger errors = new Logger(int.MaxValue, "", true);

        public DBWriter(string db)
        {
            database = db;
        }

        /// <summary>False when the database folder cannot be made or written.</summary>
        public Task<bool> IsConnected(int ms)
        {
            return Task.Run(() =>
            {
                try
                {
                    Directory.CreateDirectory(database);
                    var probe = Path.Combine(database, ".probe");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }).WaitAsync(TimeSpan.FromMilliseconds(ms));
        }

        /// <summary>Adds the frame's fields under _id = time, with the session and the client's name.</summary>
        public Task WriteData(SensorType type, DateTime time, string session, string client, object frame)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Unlike a MongoDB collection, whose unique _id index rejects a second
                    // document with an _id already present, this stub appends it anyway, so two
                    // frames of one type stamped with the same time both stay in the file and both
                    // come back from queries.
                    var document = new BsonDocument { { "_id", time }, { "Session", session }, { "Client", client } };
                    document.AddRange(frame.ToBsonDocument(frame.GetType()));
                    Collections.Append(database, type.ToString(), document);
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
            });
        }

        public Task<bool> WriteBandPersonIDs(DateTime start, DateTime end, string session, SensorType type, string sensorID, string personID)
        {
            return Task.Run(() =>
            {
                try
                {
                    Collections.Append(database, BandPersonCollection, new BsonDocument
                    {
                        { "_id", ObjectId.GenerateNewId() }, { "Start", start }, { "End", end }, { "Session", session },
                        { "SensorType", type.ToString() }, { "SensorID", sensorID }, { "PersonID", personID }
                    });
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        public int GetErrorCount()
        {
            return errors.GetEvents()?.Length ?? 0;
        }

        public string[] GetErrors()
        {
            return errors.GetEvents();
        }

        public void ClearErrors()
        {
            errors.Clear();
        }
    }

    /// <summary>
    /// Each query (EnumDocuments, QueryDB) becomes the current one and restarts the reading;
    /// EnumDocumentsWithValue looks within it, Distinct within the whole collection.
    /// </summary>
    public class DBReader
    {
        public string DatabaseName { get; }

        /// <summary>Returned by ReadDocument after the last document; compare by reference.</summary>
        public BsonDocument EoF { get; } = new BsonDocument();

        private SensorType? queryType;
        private List<BsonDocument> query = new List<BsonDocument>();
        private int position;

        public DBReader(string db)
        {
            DatabaseName = db;
        }

        public Task<bool> IsConnected(int ms)
        {
            return Task.FromResult(Directory.Exists(DatabaseName));
        }

        public Task<List<string>> GetCollections()
        {
            return Task.Run(() => Directory.GetFiles(DatabaseName, "*.bson").Select(Path.GetFileNameWithoutExtension).ToList());
        }

        public Task<long> EnumDocuments(SensorType type)
        {
            return Query(type, d => true);
        }

        public Task<long> QueryDB(SensorType type, string session)
        {
            return Query(type, d => d.GetValue("Session", BsonNull.Value) == session);
        }

        public Task<long> QueryDB(SensorType type, DateTime start, DateTime end)
        {
            return Query(type, d => d["_id"].ToUniversalTime() >= start.ToUniversalTime() && d["_id"].ToUniversalTime() <= end.ToUniversalTime());
        }

        public Task<List<string>> Distinct(SensorType type, string field)
        {
            // MongoDB's distinct treats each element of an array field as a separate value, but
            // here an array is turned into one string and counted as one value.
            return Task.Run(() => Collections.ReadAll(DatabaseName, type.ToString()).Select(d => d.GetValue(field, BsonNull.Value))
                .Where(v => v != BsonNull.Value).Select(v => v.ToString()).Distinct().ToList());
        }

        public Task<long> EnumDocumentsWithValue(SensorType type, string field, string value)
        {
            return Task.Run(() => (long)Within(type).Count(d => d.GetValue(field, BsonNull.Value) == value));
        }

        public Task<BsonDocument> ReadDocument()
        {
            return ReadDocument(null);
        }

        /// <summary>The next document of the current query (with that SensorID when one is given), EoF after the last.</summary>
        public Task<BsonDocument> ReadDocument(string sensorID)
        {
            while (position < query.Count)
            {
                var document = query[position++];
                if (sensorID == null || document.GetValue("SensorID", BsonNull.Value) == sensorID)
                {
                    return Task.FromResult(document);
                }
            }
            return Task.FromResult(EoF);
        }

        public BodyData[] ExtractBodyFrame(BsonDocument document)
        {
            return document["BodyFrame"].AsBsonArray.Select(b => BsonSerializer.Deserialize<BodyData>(b.AsBsonDocument)).ToArray();
        }

        /// <summary>
        /// Stamps label and person on the documents of each sensor collection whose _id lies in
        /// [start, end] (UTC); Kinect ones only with SensorID = kinectID, noting the body id.
        /// </summary>
        public Task<Dictionary<SensorType, int>> UpdateDocument(DateTime start, DateTime end, string label, string personID, string kinectID, string kinectBodyID)
        {
            return Task.Run(() =>
            {
                var counts = SensorUtils.SensorDictionary(0);
                var from = DateTime.SpecifyKind(start, DateTimeKind.Utc);
                var to = DateTime.SpecifyKind(end, DateTimeKind.Utc);
                for (int i = 0; i < SensorUtils.EnumSensors(); i++)
                {
                    var type = (SensorType)i;
                    var documents = Collections.ReadAll(DatabaseName, type.ToString());
                    foreach (var document in documents)
                    {
                        var time = document["_id"].ToUniversalTime();
                        if (time < from || time > to || (type == SensorType.Kinect && document.GetValue("SensorID", BsonNull.Value) != kinectID))
                        {
                            continue;
                        }
                        document["Label"] = label;
                        document["PersonID"] = personID;
                        if (type == SensorType.Kinect)
                        {
                            document["KinectBodyID"] = kinectBodyID;
                        }
                        counts[type]++;
                    }
                    if (counts[type] > 0)
                    {
                        Collections.WriteAll(DatabaseName, type.ToString(), documents);
                    }
                }
                return counts;
            });
        }

        private Task<long> Query(SensorType type, Func<BsonDocument, bool> filter)
        {
            return Task.Run(() =>
            {
                queryType = type;
                query = Collections.ReadAll(DatabaseName, type.ToString()).Where(filter).ToList();
                position = 0;
                return (long)query.Count;
            });
        }

        /// <summary>The current query's documents when it is on this collection, else the whole collection.</summary>
        private List<BsonDocument> Within(SensorType type)
        {
            return queryType == type ? query : Collections.ReadAll(DatabaseName, type.ToString());
        }
    }
}

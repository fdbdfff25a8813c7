// Stand-in for the machine vendor's QueryService, which can't be had here. It serves the
// library's own IQueryService contract over SOAP (BasicHttpBinding) and evaluates each Execute
// request against a machine data file <db>.xml in a data folder, instead of the machine's
// database server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using ZalreNix.BrirariaEverywhere;

namespace QueryServiceStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class QueryService : IQueryService, IMetadataExchange
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: QueryService.exe <baseUrl> <dataFolder>");
                Environment.Exit(2);
            }

            ServiceHost host = Start(args[0], args[1]);
            Console.WriteLine("QueryService stand-in listening at {0}, Enter stops it", args[0]);
            // Started without a console input (e.g. in the background), it runs until killed.
            if (Console.ReadLine() == null)
            {
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }

            host.Close();
        }

        /// <summary>
        /// Serves IQueryService at baseUrl/soap and its WSDL to metadata exchange at baseUrl.
        /// </summary>
        public static ServiceHost Start(string baseUrl, string dataFolder)
        {
            QueryService service = new QueryService(dataFolder);
            ServiceHost host = new ServiceHost(service, new Uri(baseUrl));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IQueryService), new BasicHttpBinding(), "soap");
            host.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexHttpBinding(), "");

            WsdlExporter exporter = new WsdlExporter();
            exporter.ExportEndpoint(endpoint);
            service._metadata = exporter.GetGeneratedMetadata();

            host.Open();
            return host;
        }

        private QueryService(string dataFolder)
        {
            _dataFolder = dataFolder;
        }

        public ExecuteResponse Execute(ExecuteRequest request)
        {
            Console.WriteLine("Execute on db '{0}' of database server {1}:{2}", request.db, request.host, request.port);
            try
            {
                string path = Path.Combine(_dataFolder, request.db + ".xml");
                if (!File.Exists(path))
                {
                    throw new ArgumentException("Unknown database: " + request.db);
                }

                XElement database = XDocument.Load(path).Root;
                XElement response = new XElement("response", new XElement("machine"));
                Run(database, XDocument.Parse(request.request).Root, new Dictionary<string, XObject>(), response);
                return new ExecuteResponse(0, response.Element("machine").ToString());
            }
            catch (Exception exception)
            {
                Console.WriteLine("Execute failed: {0}", exception.Message);
                _lastError = exception.Message;
                return new ExecuteResponse(1, null);
            }
        }

        public Task<ExecuteResponse> ExecuteAsync(ExecuteRequest request)
        {
            return Task.FromResult(Execute(request));
        }

        public GetLastErrorMsgResponse GetLastErrorMsg(GetLastErrorMsgRequest request)
        {
            return new GetLastErrorMsgResponse(0, _lastError);
        }

        public Task<GetLastErrorMsgResponse> GetLastErrorMsgAsync(GetLastErrorMsgRequest request)
        {
            return Task.FromResult(GetLastErrorMsg(request));
        }

        /// <summary>
        /// Answers a WS-Transfer Get with the WSDL of the IQueryService endpoint.
        /// </summary>
        public Message Get(Message request)
        {
            MemoryStream stream = new MemoryStream();
            using (XmlWriter writer = XmlWriter.Create(stream))
            {
                _metadata.WriteTo(writer);
            }

            stream.Position = 0;
            return Message.CreateMessage(request.Version, "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse", XmlReader.Create(stream));
        }

        public IAsyncResult BeginGet(Message request, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public Message EndGet(IAsyncResult result)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs the alias, data and foreach elements of a request; a dest path is taken below
        /// target, and inside a foreach below the element made for the item.
        /// </summary>
        private static void Run(XElement database, XElement instructions, Dictionary<string, XObject> aliases, XElement target)
        {
            foreach (XElement instruction in instructions.Elements())
            {
                string dest = (string)instruction.Attribute("dest");
                switch (instruction.Name.LocalName)
                {
                    case "alias":
                        aliases[(string)instruction.Attribute("name")] = Find(database, aliases, (string)instruction.Attribute("dis"));
                        break;

                    case "data":
                        XObject value = Find(database, aliases, (string)instruction.Attribute("dis"));
                        if (value != null)
                        {
                            Write(target, dest, value is XElement ? ((XElement)value).Value : ((XAttribute)value).Value);
                        }
                        break;

                    case "foreach":
                        XElement record = Find(database, aliases, (string)instruction.Attribute("in")) as XElement;
                        if (record == null)
                        {
                            break;
                        }

                        foreach (XElement item in record.Elements((string)instruction.Attribute("what")))
                        {
                            aliases[(string)instruction.Attribute("as")] = item;
                            Run(database, instruction, aliases, Write(target, dest, null));
                        }
                        break;

                    default:
                        throw new ArgumentException("Unknown request element: " + instruction.Name.LocalName);
                }
            }
        }

        /// <summary>
        /// Evaluates "Name(id).Step.Step" or "alias.Step.Step"; null where a step finds nothing.
        /// </summary>
        private static XObject Find(XElement database, Dictionary<string, XObject> aliases, string dis)
        {
            string[] steps = dis.Split('.');
            XObject found;
            int open = steps[0].IndexOf('(');
            if (open < 0)
            {
                if (!aliases.TryGetValue(steps[0], out found))
                {
                    throw new ArgumentException("Unknown alias: " + steps[0]);
                }
            }
            else
            {
                string kind = steps[0].Substring(0, open);
                string id = steps[0].Substring(open + 1, steps[0].Length - open - 2);
                found = database.Elements(kind).FirstOrDefault(record => (string)record.Attribute("Id") == id);
                if (found == null)
                {
                    throw new ArgumentException(string.Format("Unknown {0}: {1}", kind, id));
                }
            }

            foreach (string step in steps.Skip(1))
            {
                XElement element = found as XElement;
                if (element == null)
                {
                    return null;
                }

                found = (XObject)element.Element(step) ?? element.Attribute(step);
                if (found == null && step.EndsWith("Count"))
                {
                    // PartCount and the like: how many children of that name the record has.
                    found = new XAttribute(step, element.Elements(step.Substring(0, step.Length - "Count".Length)).Count());
                }

                // A reference such as a machine's CurrentJob stands for the record it names.
                XAttribute reference = found is XElement ? ((XElement)found).Attribute("ref") : null;
                if (reference != null)
                {
                    found = Find(database, aliases, reference.Value);
                }
            }

            return found;
        }

        /// <summary>
        /// Finds or makes each element of the path below target and sets the value of its last
        /// step (an "@name" is an attribute); with no value, the last element is made anew.
        /// </summary>
        private static XElement Write(XElement target, string path, string value)
        {
            string[] steps = path.Split('/');
            for (int i = 0; i < steps.Length - 1; i++)
            {
                target = target.Element(steps[i]) ?? Add(target, new XElement(steps[i]));
            }

            string last = steps[steps.Length - 1];
            if (value == null)
            {
                return Add(target, new XElement(last));
            }

            if (last.StartsWith("@"))
            {
                target.SetAttributeValue(last.Substring(1), value);
            }
            else
            {
                (target.Element(last) ?? Add(target, new XElement(last))).Value = value;
            }

            return target;
        }

        private static XElement Add(XElement parent, XElement child)
        {
            parent.Add(child);
            return child;
        }

        private readonly string _dataFolder;
        private MetadataSet _metadata;
        private string _lastError;
    }
}

/*
 * Each Parse...Response method hands a reply string to ParseResponse, together with a lambda that
 * walks the root element. The lambda reads fields through MandatoryValue/OptionalValue wrappers,
 * whose explicit casts pick the target type and call ResponseValueParser. Missing mandatory
 * elements and malformed mandatory values throw and are caught by ParseResponse. Optional values
 * that are absent or malformed become null instead, and the malformed ones are logged as warnings.
 * Job info, events and parts are read by shared helpers, so several reply types read the same
 * element layout, and one Logger, given or created, is passed to every value parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ZalreNix.Contracts;
using ZalreNix.Utilities;

namespace ZalreNix
{
    /// <summary>
    /// Turns the machines' XML replies into contract objects; any failure in a public parse method
    /// surfaces as a FatalException with UnexpectedResponse.
    /// </summary>
    internal sealed class ResponseParser
    {
        /// <summary>
        /// Shared with every ResponseValueParser created here, so optional-value warnings go to the
        /// same log as parsing errors.
        /// </summary>
        private readonly Logger _logger;
     
        internal ResponseParser(Logger logger = null)
        {
            _logger = logger ?? new Logger();
        }

        /// <summary>
        /// Status and info replies are read with the identical parser; nothing here distinguishes
        /// them.
        /// </summary>
        internal MachineInfo ParseMachineStatusResponse( string response )
        {
            return ParseMachineInfoResponse(response);
        }

        internal MachineInfo ParseMachineInfoResponse( string response )
        {
            return ParseResponse( response, "machine", elemResponse =>
                                      {
                                          var machineInfo = new MachineInfo();

                                          // The status element is read twice: once as raw text and
                                          // once mapped to MachineState. An unrecognized status
                                          // therefore keeps its original wording while the state
                                          // falls back to Unknown.
                                          var elemStatus = elemResponse.MandatoryElement( "status" );

                                          machineInfo.BrirariaStatus = (string) MandatoryValue( elemStatus );
                                          machineInfo.MachineState = (MachineState) MandatoryValue( elemStatus );

                                          // Without a currentjob element, CurrentJobInfo is not
                                          // assigned. When the element is present, its name and id
                                          // are mandatory, and their absence fails the whole
                                          // reply.
                                          var elemCurrentJob = elemResponse.OptionalElement( "currentjob" );

                                          if ( elemCurrentJob != null )
                                          {
                                              machineInfo.CurrentJobInfo = ParseJobInfo( elemCurrentJob );
                                          }

                                          return machineInfo;
                                      } );
        }

        internal IdMapping ParseCurrentJobPartNamesResponse( string response )
        {
            return ParseResponse( response, "machine", elemResponse =>
                                      {
                                          var idMapping = new IdMapping();
                                          // Here currentjob is mandatory and so is its id; parts
                                          // is optional, and without it MatId stays unassigned.
                                          var elemCurrentJob = elemResponse.MandatoryElement( "currentjob" );
                                          idMapping.BrirariaId = (string) MandatoryElementValue( elemCurrentJob, "id" );
                                          var elemParts = elemCurrentJob.OptionalElement( "parts" );

                                          if ( elemParts != null )
                                          {
                                              // MatId comes from a part whose name is wrapped in
                                              // the _MATID_ markers; see FindMatJobIdValue.
                                              idMapping.MatId = FindMatJobIdValue( elemParts );
                                          }
                                          return idMapping;
                                      } );
        }

        internal JobCompletionState ParseJobEventLogResponse( string response )
        {
            return ParseResponse( response, "machine", elemResponse =>
                                      {
                                          var elemCurrentjob = elemResponse.MandatoryElement( "currentjob" );

                                          // Events are mandatory for this reply, but an events
                                          // element with no event children yields an empty list
                                          // rather than an error. Degree of completion and current
                                          // layer become null when they are missing or malformed.
                                          return new JobCompletionState
                                                     {
                                                         Events = ParseJobEvents( elemCurrentjob.MandatoryElement( "events" ) ),
                                                         DegreeOfCompletion = (float?) OptionalElementValue( elemCurrentjob, "degreeofcompletion" ),
                                                         CurrentLayer = (int?) OptionalElementValue( elemCurrentjob, "layercountactual" ),
                                                     };
                                      } );
        }

        internal JobLog ParseJobDetailedLogResponse( string response )
        {
            return ParseResponse( response, "machine", elemResponse =>
                                      {
                                          var jobLog = new JobLog();

                                          // The version element is optional, yet once it is
                                          // present its psw child must exist or the reply fails.
                                          var elemVersion = elemResponse.OptionalElement( "version" );
                                          if ( elemVersion != null )
                                          {
                                              jobLog.Version = (string) MandatoryElementValue( elemVersion, "psw" );
                                          }

                                          var elemCurrentjob = elemResponse.MandatoryElement( "currentjob" );

                                          jobLog.JobInfo = ParseJobInfo( elemCurrentjob );
                                          // Parts are mandatory here, unlike the events that
                                          // ParseJobInfo reads only when present; the job's name
                                          // and id must also exist.
                                          jobLog.Parts = ParseJobParts( elemCurrentjob.MandatoryElement( "parts" ) );

                                          return jobLog;
                                      } );
        }

        /// <summary>
        /// Name and id are required. Every other field is optional and becomes null when absent or
        /// unparsable, so one bad number does not reject the job.
        /// </summary>
        private JobInfo ParseJobInfo( XElement elemJobInfo )
        {
            var jobInfo = new JobInfo
                              {
                                  JobName = (string) MandatoryElementValue( elemJobInfo, "name" ),
                                  BrirariaId = (string) MandatoryElementValue( elemJobInfo, "id" ),
                                  TotalLayersCount = (int?) OptionalElementValue( elemJobInfo, "layercounttarget" ),
                                  CurrentLayer = (int?) OptionalElementValue( elemJobInfo, "layercountactual" ),
                                  LayerThickness = (float?) OptionalElementValue( elemJobInfo, "layerthickness" ),
                                  DegreeOfCompletion = (float?) OptionalElementValue( elemJobInfo, "degreeofcompletion" ),
                                  MaterialName = (string) OptionalElementValue( elemJobInfo, "materialname" ),
                                  JobStartTime = (DateTime?) OptionalElementValue( elemJobInfo, "started" ),
                                  RemainingTime = (TimeSpan?) OptionalElementValue( elemJobInfo, "remainingtime" ),
                              };

            var elemEvents = elemJobInfo.OptionalElement( "events" );
            if ( elemEvents != null )
            {
                jobInfo.Events = ParseJobEvents( elemEvents );
            }

            return jobInfo;
        }

        private List<JobEvent> ParseJobEvents( XElement elemEvents )
        {
            // Only direct event children are read; other child elements of events are ignored.
            var elemEventList = elemEvents.Elements( "event" ).ToList();

            // An empty events element returns a fresh empty list early, so callers never get null
            // from here.
            if ( !elemEventList.Any() )
            {
                return new List<JobEvent>();
            }

            var listEvents = new List<JobEvent>( elemEventList.Count );

            foreach ( var elemEvent in elemEventList )
            {
                var jobEvent = new JobEvent
                                   {
                                       TimeStamp = (DateTime?) OptionalAttributeValue( elemEvent, "timestamp" ),
                                       ZHeight = (string)OptionalAttributeValue(elemEvent, "ZHeight"),
                                       UniqueId = (string)OptionalAttributeValue(elemEvent, "UniqueId"),
                                   };

                // Events whose UniqueId starts with "20-" are dropped before severity and text are
                // read, so they never reach the returned list.
                if(jobEvent.UniqueId != null && jobEvent.UniqueId.StartsWith("20-"))
                    continue;

                jobEvent.Severity = (string) OptionalAttributeValue( elemEvent, "severity" );

                jobEvent.EventText = (string) OptionalAttributeValue( elemEvent, "text" );

                // An event with missing or empty text shows its UniqueId instead, which may itself
                // be null.
                if ( string.IsNullOrEmpty( jobEvent.EventText ) )
                {
                    jobEvent.EventText = jobEvent.UniqueId;
                }

                listEvents.Add( jobEvent );
            }

            return listEvents;
        }

        private List<PartInfo> ParseJobParts( XElement elemParts )
        {
            // The query is lazy. ToList below runs it while still inside ParseResponse's try, so a
            // part missing its id or name still becomes a FatalException.
            var partInfos = from elemPart in elemParts.Elements( "part" )
                            select new PartInfo
                                       {
                                           Id = (string) MandatoryElementValue( elemPart, "id" ),
                                           Name = (string) MandatoryElementValue( elemPart, "name" ),
                                           ExposureType = (string) OptionalElementValue( elemPart, "expname" ),
                                       };

            return partInfos.ToList();
        }



        /// <summary>
        /// Returns the text between the markers of the last matching part name, or null when no
        /// part name matches.
        /// </summary>
        private string FindMatJobIdValue(XElement elemParts)
        {
            string matJobId = null;
            var matPartElements = elemParts.Elements("part");
            if (matPartElements == null)
            {
                return matJobId;
            }

            const string matIdPrefix = "_MATID_";
            const string matIdPostfix = "_MATID";

            // Walking the parts from the end makes the last matching part win. Each part visited
            // must have a name, so a nameless part after the last match fails the reply, while
            // parts before the match are never checked.
            foreach (var matPartElement in matPartElements.Reverse())
            {
                var pieceName = (string)MandatoryElementValue(matPartElement, "name");
                if (pieceName.StartsWith(matIdPrefix) && pieceName.EndsWith(matIdPostfix))
                {
                    // Strips both markers: "_MATID_4711_MATID" has length 17, so the substring
                    // starts at 7 and takes 17 - 13 = 4 characters, giving "4711".
                    matJobId = pieceName.Substring(matIdPrefix.Length, pieceName.Length - (matIdPrefix.Length + matIdPostfix.Length));
                    break;
                }
            }

            return matJobId;
        }

        /// <summary>
        /// Single entry point for every reply: it parses the XML, checks the root and runs the
        /// element parser. Any exception, including an XML syntax error or a wrong root, is
        /// converted into one FatalException.
        /// </summary>
        private T ParseResponse<T>( string response, string rootElementName, ResponseElementParser<T> responseElementParser )
        {
            try
            {
                var xResponse = XDocument.Parse( response );
                // Only the local name is compared, so a root in any namespace passes as long as
                // its local name matches, for example machine.
                if ( xResponse.Root.Name.LocalName != rootElementName )
                {
                    throw new FormatException( string.Format( "Unexpected response's root element: '{0}' (expected: '{1}')", xResponse.Root.Name.LocalName, rootElementName ) );
                }
                return responseElementParser( xResponse.Root );
            }
            catch(Exception exception)
            {
                // Logged here with the original exception's type and message, then kept as the
                // inner exception of the FatalException.
                LogParsingError( exception );
                throw new FatalException( FatalErrorCode.UnexpectedResponse, exception );
            }    
        }

        /// <summary>
        /// Returns a wrapper whose explicit casts do the conversion; for mandatory values, a parse
        /// failure propagates.
        /// </summary>
        private MandatoryValueGetter MandatoryValue( XElement element )
        {
            return new MandatoryValueGetter( new ResponseValueParser(element, _logger) );
        }

        /// <summary>
        /// A null element or attribute gives a getter without a parser, which every cast turns into
        /// null.
        /// </summary>
        private OptionalValueGetter OptionalValue( XElement element )
        {
            return new OptionalValueGetter( element != null ? new ResponseValueParser(element, _logger) : null );
        }

        private OptionalValueGetter OptionalValue( XAttribute attribute )
        {
            return new OptionalValueGetter( attribute != null ? new ResponseValueParser(attribute, _logger) : null );
        }

        /// <summary>
        /// MandatoryElement throws ArgumentNullException when the child is missing, before any
        /// value is read.
        /// </summary>
        private MandatoryValueGetter MandatoryElementValue( XElement element, string childName )
        {
            return MandatoryValue( element.MandatoryElement( childName ) );
        }

        private OptionalValueGetter OptionalElementValue( XElement element, string childName )
        {
            return OptionalValue( element.OptionalElement( childName ) );
        }

        private OptionalValueGetter OptionalAttributeValue( XElement element, string attributeName )
        {
            return OptionalValue( element.OptionalAttribute( attributeName ) );
        }

        private void LogParsingError( Exception exception )
        {
            _logger.Error( "Fail to parse response with exception: '{0}', message: '{1}'", exception.GetType(), exception.Message );
        }
      
        private delegate T ResponseElementParser<out T>( XElement xResponse );
    }

    /// <summary>
    /// Wraps a value parser that may be absent. Each explicit conversion to a nullable type or to
    /// string returns null when the parser is absent or its parse throws.
    /// </summary>
    internal struct OptionalValueGetter
    {
        private readonly ResponseValueParser _valueParser;

        internal OptionalValueGetter( ResponseValueParser valueParser )
        {
            _valueParser = valueParser;
        }

        public static explicit operator string( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue( valueParser => valueParser.GetString() );
        }

        public static explicit operator int?( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue<int?>( valueParser => valueParser.GetInteger() );
        }

        public static explicit operator uint?( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue<uint?>( valueParser => valueParser.GetUnsigned() );
        }

        public static explicit operator float?( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue<float?>( valueParser => valueParser.GetFloat() );
        }

        public static explicit operator DateTime?( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue<DateTime?>( valueParser => valueParser.GetDateTime() );
        }

        public static explicit operator TimeSpan?( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue<TimeSpan?>( valueParser => valueParser.GetTimeSpan() );
        }

        public static explicit operator MachineState?( OptionalValueGetter valueGetter )
        {
            return valueGetter.GetValue<MachineState?>( valueParser => valueParser.GetMachineState() );
        }

        /// <summary>
        /// Any exception from the conversion is logged as a warning through the parser's logger and
        /// swallowed. An optional field that is present but malformed therefore reads as null
        /// rather than failing the reply.
        /// </summary>
        private T GetValue<T>( ValueGetter<T> valueGetter )
        {
            if ( _valueParser != null )
            {
                try
                {
                    return valueGetter( _valueParser );
                }
                catch(Exception exception)
                {
                    _valueParser.Logger.Warning( "Fail to parse optional value with exception: '{0}', message: '{1}'", exception.GetType(), exception.Message );
                }
            }
            return default(T);
        }

        private delegate T ValueGetter<out T>( ResponseValueParser valueParser );
    }

    /// <summary>
    /// Counterpart for required values: each cast calls the parser directly and lets its
    /// FormatException escape to ParseResponse.
    /// </summary>
    internal struct MandatoryValueGetter
    {
        private readonly ResponseValueParser _valueParser;

        internal MandatoryValueGetter( ResponseValueParser valueParser )
        {
            _valueParser = valueParser;
        }

        public static explicit operator string(MandatoryValueGetter valueGetter)
        {
            return valueGetter._valueParser.GetString();
        }

        public static explicit operator int( MandatoryValueGetter valueGetter )
        {
            return valueGetter._valueParser.GetInteger();
        }

        public static explicit operator uint( MandatoryValueGetter valueGetter )
        {
            return valueGetter._valueParser.GetUnsigned();
        }

        public static explicit operator float( MandatoryValueGetter valueGetter )
        {
            return valueGetter._valueParser.GetFloat();
        }

        public static explicit operator DateTime( MandatoryValueGetter valueGetter )
        {
            return valueGetter._valueParser.GetDateTime();
        }

        public static explicit operator TimeSpan( MandatoryValueGetter valueGetter )
        {
            return valueGetter._valueParser.GetTimeSpan();
        }

        public static explicit operator MachineState( MandatoryValueGetter valueGetter )
        {
            return valueGetter._valueParser.GetMachineState();
        }
    }
}

/*
 * Converts the text of a single XML element, attribute or plain string into typed values. Each
 * constructor captures a getter for the raw text and a formatter that says where the text came
 * from: the element's full path, or the attribute's name and its owning element's path. Every
 * typed getter except GetString routes through ParseValue, which turns any parse failure into a
 * FormatException carrying that location and the target type. Timestamps are shifted by the hour
 * offset held in ResponseParserParams and marked UTC.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using ZalreNix.Contracts;
using ZalreNix.Utilities;

namespace ZalreNix
{
    internal class ResponseValueParser
    {
        private readonly StringGetter _stringGetter;
        private readonly ErrorFormatter _errorFormatter;
        internal readonly Logger Logger;

        internal ResponseValueParser(string valueString, Logger logger = null) : this(logger)
        {
            _stringGetter = () => valueString;
            _errorFormatter = (valueStr, valueType) => string.Format( "Bad value format '{0}' of type '{1}'", valueStr, valueType );
        }

        internal ResponseValueParser(XElement element, Logger logger = null)
            : this(logger)
        {
            _stringGetter = () => element.Value;
            _errorFormatter = ( valueString, valueType ) => string.Format( "Bad value format '{0}' of type '{1}'\nelement '{2}'", valueString, valueType, element.GetFullPath() );
        }

        internal ResponseValueParser(XAttribute attribute, Logger logger = null)
            : this(logger)
        {
            _stringGetter = () => attribute.Value;
            _errorFormatter =
                ( valueString, valueType ) =>
                string.Format( "Bad value format '{0}' of type '{1}'\nattribute '{2}' of element '{3}'",
                               valueString,
                               valueType,
                               attribute.Name,
                               attribute.Parent.GetFullPath() );
        }

        private ResponseValueParser(Logger logger)
        {
            // This constructor runs first through this(logger), so Logger is set before either
            // delegate is assigned; a missing logger is replaced by a new one.
            Logger = logger ?? new Logger();
        }

        internal string GetString()
        {
            return _stringGetter();
        }

        internal int GetInteger()
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -12 "
            // parses to -12.
            const NumberStyles numberStyles = NumberStyles.Integer;
            return ParseValue(valueString => int.Parse(valueString, numberStyles, CultureInfo.InvariantCulture));
        }

        internal uint GetUnsigned()
        {
            // Unlike GetInteger, no sign is accepted, so "-1" or "+1" fail and become a
            // FormatException.
            const NumberStyles numberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
            return ParseValue(valueString => uint.Parse(valueString, numberStyles, CultureInfo.InvariantCulture));
        }

        internal float GetFloat()
        {
            // Only a sign and a decimal point are allowed, with the invariant '.' separator: "0.2"
            // parses, while "1,5", "1e3" or "1,000" fail.
            const NumberStyles numberStyles = NumberStyles.AllowLeadingWhite |
                                              NumberStyles.AllowTrailingWhite |
                                              NumberStyles.AllowLeadingSign |
                                              NumberStyles.AllowDecimalPoint;

            return ParseValue<float>(valueString => float.Parse(valueString, numberStyles, CultureInfo.InvariantCulture));
        }

        internal DateTime GetDateTime()
        {
            // The parsed time is moved by the configured hour offset and then labelled UTC without
            // further conversion. For example, 10:00 with an offset of -2 becomes 08:00 UTC.
            return
                DateTime.SpecifyKind(
                    ParseValue(valueString => DateTime.Parse(valueString.Trim(), CultureInfo.InvariantCulture)).AddHours(
                        ResponseParserParams.GetDifferenceFromHostToUTC()), DateTimeKind.Utc);
        }

        internal TimeSpan GetTimeSpan()
        {
            return ParseValue(valueString =>
                              {
                                  const NumberStyles numberStyles = NumberStyles.Integer;

                                  // Expects exactly three colon-separated integer fields,
                                  // hours:minutes:seconds. "1:30:05" gives one hour, thirty
                                  // minutes and five seconds, and "26:00:00" gives one day and two
                                  // hours because TimeSpan carries overflowing fields.
                                  var strTime = valueString.Trim().Split(':');

                                  if (strTime.Length != 3)
                                  {
                                      throw new FormatException();
                                  }

                                  int intTemp;
                                  // All three fields are checked before any int.Parse below, so a
                                  // bad field raises the plain FormatException that ParseValue
                                  // wraps.
                                  if (!int.TryParse(strTime[0], numberStyles, CultureInfo.InvariantCulture, out intTemp)
                                      ||
                                      !int.TryParse(strTime[1], numberStyles, CultureInfo.InvariantCulture, out intTemp)
                                      ||
                                      !int.TryParse(strTime[2], numberStyles, CultureInfo.InvariantCulture, out intTemp))
                                  {
                                      throw new FormatException();
                                  }

                                  return new TimeSpan(int.Parse(strTime[0], CultureInfo.InvariantCulture),
                                                      int.Parse(strTime[1], CultureInfo.InvariantCulture),
                                                      int.Parse(strTime[2], CultureInfo.InvariantCulture));
                              });
        }

        internal MachineState GetMachineState()
        {
            return ParseValue(valueString => ParseMachineState(valueString));
        }

        private T ParseValue<T>(ValueStringParser<T> valueStringParser)
        {
            // valueString is declared outside the try so the error message can show the raw text;
            // it stays null if reading the text itself threw. The original exception is kept as
            // the inner exception.
            string valueString = null;
            try
            {
                valueString = GetString();
                return valueStringParser(valueString);
            }
            catch (Exception exception)
            {
                throw new FormatException(_errorFormatter(valueString, typeof( T )), exception);
            }
        }

        private MachineState ParseMachineState(string valueString)
        {
            // Matching is case-insensitive through invariant lowercasing; an empty string and
            // "unknown" both give Unknown.
            switch (valueString.ToLower(CultureInfo.InvariantCulture))
            {
                case "idle":
                    return MachineState.Idle;

                case "job start":
                    return MachineState.Heating;

                case "job end":
                    return MachineState.CoolingDown;

                case "recoating":
                case "exposure":
                case "next layer":
                case "single exposure":
                case "initial single exposure":
                    return MachineState.Building;

                case "single exposure/interrupt":
                case "recoating/interrupt":
                case "exposure/interrupt":
                case "next layer/interrupt":
                case "job start/interrupt":
                case "job end/interrupt":
                    return MachineState.PrintingPaused;

                case "":
                case "unknown":
                    return MachineState.Unknown;

                default:

                    // Any other status containing "reset interrupt" counts as paused; everything
                    // else is logged as a warning and reported as Unknown rather than throwing.
                    if (valueString.ToLower(CultureInfo.InvariantCulture).Contains("reset interrupt"))
                    {
                        return MachineState.PrintingPaused;
                    }

                    Logger.Warning("Unknown BRIRARIA machine status: {0}", valueString);
                    return MachineState.Unknown;
            }
        }

        private delegate T ValueStringParser<out T>(string valueString);
        private delegate string ErrorFormatter(string valueString, Type valueType);
        private delegate string StringGetter();
    }
}

/*
 * Holds fixed XML query templates and fills their single placeholder with an XML-escaped
 * parameter. The status, info and part-name queries write an SI number into Machine(...), while
 * the two job queries write a job ID into Job(...). Communicator.ExecuteRequest sends the filled
 * text unchanged as the request, and Connection parses the reply with the matching ResponseParser
 * method.
 */
namespace ZalreNix
{
    internal sealed class RequestFactory
    {
        #region Query machine status

        /// <summary>
        /// Every template goes through string.Format, so {0} is the only substitution and any
        /// literal brace added to a template must be doubled. The tabs and line breaks inside these
        /// strings are sent as part of the request.
        /// </summary>
        private const string _requestGetMachineStatus = @"<request output=""xml"" prettyprint=""true"">
	<data dis=""Machine({0}).Status"" dest=""machine/status""/>
</request>";

        #endregion

        #region Query machine info

        /// <summary>
        /// {0} appears several times here, and string.Format fills every occurrence with the same
        /// escaped SI number; the reply is parsed by ParseMachineInfoResponse.
        /// </summary>
        private const string _requestGetMachineInfo = @"<request output=""xml"" prettyprint=""true"">
	<data dis=""Machine({0}).Status"" dest=""machine/status"" />
	<alias dis=""Machine({0}).CurrentJob"" name=""CurrJob"" />
	<data dis=""CurrJob.Name"" dest=""machine/currentjob/name"" />
	<data dis=""CurrJob.Id"" dest=""machine/currentjob/id"" />
	<data dis=""CurrJob.JobHeights.LayerCountTarget"" dest=""machine/currentjob/layercounttarget"" />
	<data dis=""CurrJob.JobHeights.LayerCountActual"" dest=""machine/currentjob/layercountactual"" />
	<data dis=""CurrJob.JobHeights.LayerThickness"" dest=""machine/currentjob/layerthickness"" />
	<data dis=""CurrJob.JobHeights.DegreeOfCompletion"" dest=""machine/currentjob/degreeofcompletion"" />
	<data dis=""CurrJob.Material.Name"" dest=""machine/currentjob/materialname"" />
	<data dis=""CurrJob.Timestamp"" dest=""machine/currentjob/started"" />
	<data dis=""Machine({0}).BuildingTimes.EstimatedEnd.TimeUntil"" dest=""machine/currentjob/remainingtime"" />
	<foreach what=""Event"" in=""CurrJob"" as=""E"" dest=""machine/currentjob/events/event"">
		<data dis=""E.Timestamp"" dest=""@timestamp"" />
		<data dis=""E.UniqueId"" dest=""@UniqueId"" />
		<data dis=""E.Severity"" dest=""@severity"" />
		<data dis=""E.Text"" dest=""@text"" />
	</foreach>
</request>";

        #endregion

        #region Query part names

        /// <summary>
        /// Asks for the current job's ID, part count and one name per part;
        /// ParseCurrentJobPartNamesResponse reads the reply to build the job ID mapping.
        /// </summary>
        private const string _requestGetCurrentJobPartNames = @"<request output=""xml"" prettyprint=""true"">
	<alias dis=""Machine({0}).CurrentJob"" name=""CurrJob"" />
	<data dis=""CurrJob.Id"" dest=""machine/currentjob/id"" />
	<data dis=""CurrJob.PartCount"" dest=""machine/currentjob/parts/@count"" />
	<foreach what=""Part"" in=""CurrJob"" as=""P"" dest=""machine/currentjob/parts/part"">
		<data dis=""P.Name"" dest=""name"" />
	</foreach>
</request>";

        #endregion

        #region Query job event log

        /// <summary>
        /// Looked up through Job({0}) with a job ID rather than through a machine. It asks only for
        /// events, degree of completion and actual layer count, under the same currentjob
        /// destinations as the machine queries.
        /// </summary>
        private const string _requestGetJobEventLog = @"<request output=""xml"" prettyprint=""true"">
	<alias dis=""Job({0})"" name=""CurrJob"" />
	<foreach what=""Event"" in=""CurrJob"" as=""E"" dest=""machine/currentjob/events/event"">
		<data dis=""E.Timestamp"" dest=""@timestamp"" />
		<data dis=""E.UniqueId"" dest=""@UniqueId"" />
		<data dis=""E.Severity"" dest=""@severity"" />
		<data dis=""E.Text"" dest=""@text"" />
	</foreach>
	<data dis=""CurrJob.JobHeights.DegreeOfCompletion"" dest=""machine/currentjob/degreeofcompletion"" />
	<data dis=""CurrJob.JobHeights.LayerCountActual"" dest=""machine/currentjob/layercountactual"" />
</request>";

        #endregion

        #region Query job detailed log

        /// <summary>
        /// The fullest query. Compared with the machine info query, it drops status and remaining
        /// time and adds a version field, a ZHeight per event, and an ID, name and
        /// exposure-parameter name per part.
        /// </summary>
        private const string _requestGetJobDetailedLog = @"<request output=""xml"" prettyprint=""true"">
	<alias dis=""Job({0})"" name=""CurrJob"" />
	<data dis=""CurrJob.PSWVersion"" dest=""machine/version/psw"" />
	<data dis=""CurrJob.Name"" dest=""machine/currentjob/name"" />
	<data dis=""CurrJob.Id"" dest=""machine/currentjob/id"" />
	<data dis=""CurrJob.JobHeights.LayerCountTarget"" dest=""machine/currentjob/layercounttarget"" />
	<data dis=""CurrJob.JobHeights.LayerCountActual"" dest=""machine/currentjob/layercountactual"" />
	<data dis=""CurrJob.JobHeights.LayerThickness"" dest=""machine/currentjob/layerthickness"" />
	<data dis=""CurrJob.JobHeights.DegreeOfCompletion"" dest=""machine/currentjob/degreeofcompletion"" />
	<data dis=""CurrJob.Material.Name"" dest=""machine/currentjob/materialname"" />
	<data dis=""CurrJob.Timestamp"" dest=""machine/currentjob/started"" />
	<foreach what=""Event"" in=""CurrJob"" as=""E"" dest=""machine/currentjob/events/event"">
		<data dis=""E.Timestamp"" dest=""@timestamp"" />
		<data dis=""E.ZHeight"" dest=""@ZHeight"" />
		<data dis=""E.UniqueId"" dest=""@UniqueId"" />
		<data dis=""E.Severity"" dest=""@severity"" />
		<data dis=""E.Text"" dest=""@text"" />
	</foreach>
	<data dis=""CurrJob.PartCount"" dest=""machine/currentjob/parts/@count"" />
	<foreach what=""Part"" in=""CurrJob"" as=""P"" dest=""machine/currentjob/parts/part"">
		<data dis=""P.Id"" dest=""id"" />
		<data dis=""P.Name"" dest=""name"" />
		<data dis=""P.ExposureParameter.Name"" dest=""expname"" />
	</foreach>
</request>";

        #endregion

        internal string MakeGetMachineStatusRequest(string siNumber)
        {
            return MakeRequest(_requestGetMachineStatus, siNumber);
        }

        internal string MakeGetMachineInfoRequest(string siNumber)
        {
            return MakeRequest(_requestGetMachineInfo, siNumber);
        }

        internal string MakeGetCurrentJobPartNamesRequest(string siNumber)
        {
            return MakeRequest(_requestGetCurrentJobPartNames, siNumber);
        }

        internal string MakeGetJobEventLogRequest(string jobId)
        {
            return MakeRequest(_requestGetJobEventLog, jobId);
        }

        internal string MakeGetJobDetailedLogRequest(string jobId)
        {
            return MakeRequest(_requestGetJobDetailedLog, jobId);
        }


        /// <summary>
        /// SecurityElement.Escape turns &amp;, &lt;, &gt;, quote and apostrophe into XML entities
        /// before insertion, e.g. a&amp;b becomes a&amp;amp;b, so these characters in the value do
        /// not end the quoted attribute. A null parameter comes back from Escape as null, which
        /// string.Format inserts as an empty string.
        /// </summary>
        private string MakeRequest(string requestTemplate, string requestParam)
        {
            return string.Format(requestTemplate, System.Security.SecurityElement.Escape(requestParam));
        }
    }
}

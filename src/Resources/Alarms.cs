/*
 * Serves alarms over WCF REST (Web HTTP) endpoints: it lists a day's alarms, and for a single
 * alarm it returns the details, thumbnail, comment and acknowledgement, and lets a caller set the
 * comment, acknowledge the alarm, mark it viewed or trigger a new one. Every single-alarm route
 * parses year/month/day/id from the URI and loads the alarm through GetAlarmFromRepository, which
 * turns a miss into a 404. Read routes go through FromAlarm, which checks the view right first.
 * Write routes go through WithAlarm, which leaves the right check to each action. Listing checks
 * claims per alarm before it caps the result count.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Calrotor.MobileBridge.WebService.Authorization;
using Calrotor.MobileBridge.WebService.DTO;

namespace Calrotor.MobileBridge.WebService.Resources
{
    /// <summary>
    /// One instance serves every request, and calls may run at the same time, so per-request data
    /// must stay in locals and never in fields.
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Alarms : ListBase
    {
        /// <summary>
        /// The only field, shared by all concurrent requests; it is set once in the constructor and
        /// never reassigned.
        /// </summary>
        private readonly IAlarmRepository _alarmRepository;

        public Alarms(IAlarmRepository alarmRepository)
            : this(alarmRepository, DefaultMaximumNumberOfResult)
        {
        }

        /// <summary>
        /// The repository is checked at construction, so the request methods never have to test it
        /// for null.
        /// </summary>
        public Alarms(IAlarmRepository alarmRepository, int maximumNumberOfResult)
            : base(maximumNumberOfResult)
        {
            if (alarmRepository == null)
                throw new ArgumentNullException("alarmRepository");
            _alarmRepository = alarmRepository;
        }

        /// <summary>
        /// Both the root route and /today redirect to today's dated list rather than returning
        /// data.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/")]
        public void GetAlarmsRoot()
        {
            RedirectToTodays();
        }

        [OperationContract]
        [WebGet(UriTemplate = "/today")]
        public void GetAlarmsToday()
        {
            RedirectToTodays();
        }

        protected override string ItemsOnDate(DateTime date)
        {
            return ResourceUris.AlarmsOnDate(date);
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{year}/{month}/{day}")]
        public AlarmDTO[] AllOnDate(string year, string month, string day)
        {
            // The optional "since" query value narrows the list to alarms modified after that
            // timestamp; without it every alarm on the date is a candidate.
            DateTime date = ParseDateFromUri(year, month, day);
            DateTimeOffset timestamp;
            if (ResourceHelpers.TryParseTimestampFromQueryString("since", out timestamp))
            {
                return AlarmsOnDate(date, alarm => alarm.ModifiedSince(timestamp));
            }
            return AlarmsOnDate(date);
        }

        public AlarmDTO[] AlarmsOnDate(DateTime date)
        {
            return AlarmsOnDate(date, alarm => true);
        }

        /// <summary>
        /// The filters run before the cap. With 10 alarms, 4 of them hidden by access rules and
        /// _maxResults of 3, the result is the 3 newest of the 6 visible alarms.
        /// </summary>
        public AlarmDTO[] AlarmsOnDate(DateTime date, Func<IAlarm, bool> predicate)
        {
            // A caller without the alarm view claim gets an empty array, not an error, so the list
            // looks the same as a day with no alarms.
            if (!ExtensionsHelper.HasClaim(claim => claim.Right == "http://schemas.ixtano.com/rights/view-alarm", "http://schemas.ixtano.com/claims/alarm"))
                return new AlarmDTO[0];

            // date.Date drops the time part, so the lookup is always by calendar day.
            var onDate = _alarmRepository.FindAllOn(date.Date);
            return onDate
                .Where(predicate)
                .Where(a => CameraExtensions.HasPerformBasicAccessRight(a.Camera) && HasViewRuleRight(a.PolicyId))
                .OrderByDescending(a => a.Timestamp)
                .Take(_maxResults)
                .Select(alarm => alarm.ToAlarmDTO())
                .ToArray();
        }

        /// <summary>
        /// Matches any rule claim whose value is the rule id as text, for example policy 42 becomes
        /// "42"; the always-true predicate means any right on that rule is enough.
        /// </summary>
        private bool HasViewRuleRight(int ruleId)
        {
            return ExtensionsHelper.HasClaim(ruleId.ToString(), claim => true, "http://schemas.ixtano.com/claims/rule"); 
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{year}/{month}/{day}/{id}")]
        public AlarmDTO SpecificAlarm(string year, string month, string day, string id)
        {
            return FromAlarm(year, month, day, id, alarm => alarm.ToAlarmDTO());
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{year}/{month}/{day}/{id}/thumbnail")]
        public Stream AlarmThumbnail(string year, string month, string day, string id)
        {
            Size desiredSize = ResourceHelpers.ParseSizeFromQueryString();
            return FromAlarm(year, month, day, id, alarm =>
                {
                    try
                    {
                        // The using block disposes the thumbnail image as soon as ReturnImage
                        // returns.
                        using (Image image = alarm.Thumbnail)
                        {
                            return ResourceHelpers.ReturnImage(image, desiredSize);
                        }
                    }
                    catch (NotFoundException exception)
                    {
                        // A missing thumbnail becomes an HTTP 404 carrying the exception message,
                        // which the client sees as a not-found response instead of a server error.
                        throw new WebFaultException<string>(exception.Message, HttpStatusCode.NotFound);
                    }
                });
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{year}/{month}/{day}/{id}/comment")]
        public Stream GetAlarmComment(string year, string month, string day, string id)
        {
            return FromAlarm(year, month, day, id, alarm => ResourceHelpers.ReturnPlainText(alarm.Comment));
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/{year}/{month}/{day}/{id}/comment", BodyStyle = WebMessageBodyStyle.Bare)]
        public void SetAlarmComment(string year, string month, string day, string id, Stream commentStream)
        {
            WithAlarm(year, month, day, id, alarm =>
                {
                    // WithAlarm does no view check, so the comment right checked here is the only
                    // gate on this write.
                    alarm.EnsureHasCommentAlarmRight();
                    // The whole request body is read as the comment text, with StreamReader's
                    // default UTF-8 decoding.
                    var reader = new StreamReader(commentStream);
                    var comment = reader.ReadToEnd();
                    // Writing a comment also records the current user as the alarm's acknowledger.
                    alarm.Acknowledger = AuthorizationManager.CurrentUsername;
                    alarm.Comment = comment;
                    SetStatusCode(HttpStatusCode.Accepted);
                });
        }

        [OperationContract]
        [WebGet(UriTemplate = "/{year}/{month}/{day}/{id}/acknowledgement")]
        public AcknowledgementDTO GetAlarmAcknowledgement(string year, string month, string day, string id)
        {
            return FromAlarm(year, month, day, id, alarm =>
                {
                    // An unacknowledged alarm answers 404, so clients can tell "no acknowledgement
                    // yet" apart from a returned record.
                    if (!alarm.Acknowledged)
                    {
                        throw new WebFaultException<string>("Alarm not acknowledged", HttpStatusCode.NotFound);
                    }
                    return alarm.Acknowledgement.Convert();
                });
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "/{year}/{month}/{day}/{id}/acknowledgement")]
        public void SetAlarmAcknowledgement(string year, string month, string day, string id, AcknowledgementDTO acknowledgement)
        {
            WithAlarm(year, month, day, id, alarm =>
            {
                // The right is checked before the body is parsed, so an unauthorised caller never
                // reaches Enum.Parse.
                alarm.EnsureHasAcknowledgeAlarmRight();

                var ack = new AlarmAcknowledgement
                {
                    Acknowledger = acknowledgement.By,
                    Reason = (AcknowledgeReason) Enum.Parse(typeof (AcknowledgeReason), acknowledgement.Reason),
                    Timestamp = acknowledgement.Time.FromRFC3339(),
                };

                // The body's By value goes into the acknowledgement record, while the alarm's
                // Acknowledger is always the authenticated user.
                alarm.Acknowledger = AuthorizationManager.CurrentUsername;
                alarm.Acknowledge(ack);
                SetStatusCode(HttpStatusCode.Accepted);
            });
        }

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/{year}/{month}/{day}/{id}/view", BodyStyle = WebMessageBodyStyle.Bare)]
        public void MarkViewed(string year, string month, string day, string id)
        {
            WithAlarm(year, month, day, id, alarm =>
                {
                    // Marking an alarm viewed requires the acknowledge right, not just the view
                    // right.
                    alarm.EnsureHasAcknowledgeAlarmRight();
                    alarm.Viewed = true;
                    SetStatusCode(HttpStatusCode.Accepted);
                });
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "{cameraId}/{policyId}/{alarmText1}/{alarmText2}/trigger", BodyStyle = WebMessageBodyStyle.Bare)]
        public void TriggerAlarm(string cameraId, string policyId, string alarmText1, string alarmText2)
        {
            // An unauthorised client gets no error; the call simply does nothing.
            if (!Root.IsAuthorizedClient) return;

            // int.Parse throws FormatException if either id in the URI is not numeric.
            _alarmRepository.TriggerAlarm(int.Parse(cameraId), int.Parse(policyId), alarmText1, alarmText2);
        }

        /// <summary>
        /// Order is lookup, then view-right check, then func, so func never runs for an alarm the
        /// caller may not see.
        /// </summary>
        private TReturn FromAlarm<TReturn>(string year, string month, string day, string id, Func<IAlarm, TReturn> func)
        {
            var alarm = GetAlarmFromRepository(year, month, day, id);
            alarm.EnsureHasViewAlarmRight();
            return func(alarm);
        }

        /// <summary>
        /// Unlike FromAlarm, this does no right check; each action must call its own Ensure method
        /// before changing the alarm.
        /// </summary>
        private void WithAlarm(string year, string month, string day, string id, Action<IAlarm> action)
        {
            var alarm = GetAlarmFromRepository(year, month, day, id);
            action(alarm);            
        }

        private IAlarm GetAlarmFromRepository(string year, string month, string day, string id)
        {
            var date = ParseDateFromUri(year, month, day);
            return GetAlarmFromRepository(date, id);
        }

        private IAlarm GetAlarmFromRepository(DateTime date, string id)
        {
            var alarm = _alarmRepository.FindOn(date, id);
            // A null result from the repository becomes a 404 whose message names the id and the
            // short date.
            if (alarm == null)
            {
                throw new WebFaultException<string>(string.Format("Unable to locate alarm {0} on date {1}", id, date.ToShortDateString()), HttpStatusCode.NotFound);
            }

            return alarm;
        }
    }
}

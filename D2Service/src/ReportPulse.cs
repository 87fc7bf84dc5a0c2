using System.Data.Common;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System;
using System.IO;
using BLSoft;

namespace D2_Service
{
	  internal class ReportPulse : D2ScheduledEvent
	  {
        /// <summary>
        /// Time of the last attempted serial check. It is null until the first attempt and is set
        /// even when an attempt failed.
        /// </summary>
        private DateTime? lastCheckSerialTime = null;
        private readonly bool UseFlowSerialEndpoint;

        internal ReportPulse(D2Subscription SubscriptionIn) : base(SubscriptionIn, "DMan Data Management Agent")
        {
            Version serialFeatureVersion = new Version(13, 1, 5, 2);
            // Evaluated once here, so the version decision holds for this object's lifetime.
            this.UseFlowSerialEndpoint = FlowVersion >= serialFeatureVersion;
        }

		  internal override DateTime NextRunTime
		  {
			  get
			  {
				  if (LastRunTime == null)
					  return DateTime.Now;

				  return LastRunTime.Value.AddMinutes(1);
			  }
		  }

        private void CheckFlowSerial()
        {
            try
            {
                // Blocks until the async check completes; an exception surfaces wrapped in an
                // AggregateException and is caught below.
                this.CheckFlowSerialAsync().Wait();
            }
            catch (Exception ex)
            {
                ErrorLog.Log(nameof(CheckFlowSerial), ex);
            }
        }

        private async Task CheckFlowSerialAsync()
        {
            // True on the first call, or when the last attempt is more than one day old; for
            // example, an attempt at 09:00 yesterday allows a new check from just after 09:00
            // today.
            bool check = lastCheckSerialTime == null || lastCheckSerialTime.Value < DateTime.Now.AddDays(-1);

            try
            {
                if (check)
                {
                    string flowUrl = this.EventSubscription.FlowUrl;

                    if (!string.IsNullOrEmpty(flowUrl))
                    {
                        flowUrl = this.GetFlowSerialCheckUrl(flowUrl);
                        HttpClient client = Globals.GetHttpClient();

                        if (client != null)
                        {
                            // ConfigureAwait(false) lets the continuations run without the
                            // caller's context, which keeps the blocking Wait() in CheckFlowSerial
                            // from deadlocking on that context.
                            using (HttpResponseMessage response = await client.GetAsync(flowUrl).ConfigureAwait(false))
                            {
                                // A non-success status throws here and is logged by the catch, but
                                // it still counts as an attempt.
                                response.EnsureSuccessStatusCode();
                                if (response.Content != null)
                                {
                                    string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                    ErrorLog.Log(ErrorLogType.DEBUG, nameof(CheckFlowSerial), result);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Log(nameof(CheckFlowSerial), ex);
            }
            finally
            {
                // Stamping the time in finally means a failed check is retried after a day, not on
                // the next one-minute run.
                if (check)
                {
                    this.lastCheckSerialTime = DateTime.Now;
                }
            }
        }

        internal override void RunEvent()
        {         
            this.IsRunning = true;
            try
            {
                if (this.UseFlowSerialEndpoint)
                {
                    this.CheckFlowSerial();
                }
                // Written on every run, whether or not the serial check ran or succeeded.
                this.UpdateEventStatus($"Watching for scheduled data cleaning and parsing events ...", D2ScheduledEvent.SupportedStatus.G);
            }
            catch (Exception ex)
            {
                this.UpdateEventErrorStatus(ex);
            }
            this.IsRunning = false;
        }

        private string GetFlowSerialCheckUrl(string flowUrl)
        {
            string url = flowUrl.TrimEnd('/');

            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                url = "http://" + url;
            }

            // Switched to https only when the HEAD probe shows the server is on https or redirects
            // there.
            if (this.IsHttps(url))
            {
                url = url.Replace("http://", "https://");
            }
            return url + @"/blade/serial/check?format=json&timestamp=false";
        }

        private bool IsHttps(string url)
        {
            bool result = false;
            try
            {
                HttpWebRequest req = ((HttpWebRequest)WebRequest.Create(url));
                if (req != null)
                {
                    // A 3 second timeout keeps an unreachable server from holding up the run for
                    // long. Redirects are not followed, so their Location header can be inspected.
                    req.Timeout = 3000;
                    req.AllowAutoRedirect = false;
                    req.Method = "HEAD";

                    using (var response = req.GetResponse())
                    {
                        result = response.ResponseUri.Scheme == Uri.UriSchemeHttps;
                        // A redirect to an https location counts as https even though the probed
                        // URL was http.
                        if (!result && response.Headers["Location"] != null)
                        {
                            result = response.Headers["Location"].StartsWith(Uri.UriSchemeHttps);
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // Any failure, including a timeout or an error status, leaves the URL on http.
                return false;
            }
        }
	}
}

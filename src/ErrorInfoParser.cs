/*
 * Turns a newline-separated block of "Key: value" lines into an ErrorInfo, keeping only four known
 * keys and skipping other lines. An exception on any line discards the partial result and returns
 * null.
 */
using Lanrora.Logger;
using System;

namespace EvriVan
{
    public static class ErrorInfoParser
    {
        /// <summary>
        /// The first Split sits outside the per-line try, so a null argument throws to the caller;
        /// ErrorMapper only calls this with non-empty text.
        /// </summary>
        public static ErrorInfo Parse(string errorDetails)
        {
            var errorInfo = new ErrorInfo();

            // Split error details by new lines
            var lines = errorDetails.Split('\n');

            // Process each line
            foreach (var rawLine in lines)
            {
                try
                {
                    // The limit of two splits only at the first colon, so "Error Message: Code:
                    // 12" gives the key "Error Message" and the value "Code: 12"; a line with no
                    // colon is skipped. Trim also drops a trailing carriage return.
                    var split = rawLine.Split(new[] { ':' }, 2);
                    if (split.Length != 2) continue;

                    var key = split[0].Trim();
                    var value = split[1].Trim();

                    // Keys match exactly and case-sensitively after trimming, and a repeated key
                    // keeps its last value.
                    switch (key)
                    {
                        case "Error Message":
                            errorInfo.ErrorMessage = value;
                            break;
                        case "Recommendation Message":
                            errorInfo.RecommendationMessage = value;
                            break;
                        case "Remediation Info":
                            errorInfo.RemediationInfo = value;
                            break;
                        case "Remediation Action":
                            errorInfo.RemediationAction = value;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Launch.Error(ex, "Error processing error-details line");
                    // On a problematic line, return null error info.
                    // As we are not processing all the lines, we can't return partial data.
                    errorInfo = null;
                    break;
                }
            }

            return errorInfo;
        }
    }
}

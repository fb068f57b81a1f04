/*
 * Holds the fixed user-facing text for the elevation dialogs as title and message pairs. The pairs
 * cover a failed, duplicate, unavailable, submitted, approved or denied request, the finish
 * confirmation, the expiry warning and the expired timer. Messages use \r\n for line breaks.
 * Menu_Options and Menu_Actions describe a one-entry menu whose option index matches the REQUEST
 * action value.
 */
using System.Collections.Generic;
using Telmevo.Agent.ElevateApp.Models;


namespace Telmevo.Agent.ElevateApp.Constants
{
	static class Global
	{
		public const string RequestFailedTitle = "End user elevation request failed";

		public const string RequestFailedMessage = "The request to elevate your access has failed. Please try again later.";

		public const string RequestAlreadySentTitle = "Request Already Sent";

		public const string RequestAlreadySentMessage = "Your request has already been sent. You do not need to take any further action. You will receive an email notification once your administrator has processed it.";
		
		public const string AccountNotFoundTitle = "Request Admin Access";

		/// <summary>
		/// The doubled line break puts a blank line between the two sentences.
		/// </summary>
		public const string AccountNotFoundMessage = "This feature has not been enabled for your account.\r\n\r\nPlease contact your helpdesk for further assistance.";

		public const string RequestSentTitle = "Thank you";

		public const string RequestSentMessage = "Your request has been submitted. You will receive an email once your administrator has processed it.";


		public const string RequestApprovedTitle = "Request Approved";

		/// <summary>
		/// {0} is a composite-format placeholder, so a formatting call must supply the minute count
		/// as its first argument or the text keeps the braces.
		/// </summary>
		public const string RequestApprovedMessage = "When you're ready, click \"Activate Admin Access.\" A countdown timer for {0} minutes will appear on your computer.\r\n\r\nOnce the timer expires, your privileges will be revoked.\r\n\r\nIf you run out of time, you will need to submit a new request by performing the same action after the timer has expired.";


		public const string RequestDeniedTitle = "Request Denied";

		public const string RequestDeniedMessage = "Your request to elevate has been denied.\r\nPlease contact your helpdesk for further assistance.";

		public const string RequestFinishTitle = "Administrator Access";
		
		public const string RequestFinishMessage = "Are you sure you want to finish now?\r\nYour Administrator access will be revoked.";
		
		public const string RequestWarningTitle = "Your priviledges will expire soon";
		public const string RequestWarningMessage = "To avoid disruption, please complete your actions now. Once the timer expires, you will need to submit a new request to regain access.";
		public const string RequestCompletedTitle = "The timer has expired";
		public const string RequestCompletedMessage = "To regain access, please submit a new request.";

		/// <summary>
		/// A static, mutable list shared by every user of the class; its single entry has Index 0,
		/// the same value as Menu_Actions.REQUEST.
		/// </summary>
		public static List<TelmevoOption> Menu_Options = new List<TelmevoOption>()
		{
			new TelmevoOption()
			{
				Name = "Request Administrator Access",
				Index = 0,
			},
		};

		public enum Menu_Actions
		{
			REQUEST = 0,
		}
	}
}

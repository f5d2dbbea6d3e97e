/*
 * Adds to LogbookForm a private enum of three options with explicit values: skip, print all,
 * cancel.
 */
using ShackAssistant.Forms;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.JavaScript;
using static System.Net.WebRequestMethods;

namespace ShackAssistant.Forms
{
    partial class LogbookForm
	{
		private enum SentChoice
		{
			Skip = 0,
			PrintAll = 1,
			Cancel = 2
		}
	}
}

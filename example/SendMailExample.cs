using System;
using System.Globalization;

namespace VFPFunctions
{
	// A FoxPro program's part, late bound by name as over COM: each argument name=value sets a property,
	// Method or Method=text calls a method and prints what it returned, cMessage and cConnectionInfo.
	public static class SendMailExample
	{
		public static int Main(string[] aArgs)
		{
			var oMail = new SendMail();
			var oType = oMail.GetType();
			foreach (var cArg in aArgs) {
				int nEquals = cArg.IndexOf('=');
				string cName = nEquals < 0 ? cArg : cArg.Substring(0, nEquals);
				string cValue = nEquals < 0 ? null : cArg.Substring(nEquals + 1);

				var oProperty = oType.GetProperty(cName);
				if (oProperty != null && cValue != null) {
					oProperty.SetValue(oMail, Convert.ChangeType(cValue, oProperty.PropertyType, CultureInfo.InvariantCulture));
					continue;
				}
				var oMethod = oType.GetMethod(cName, cValue == null ? Type.EmptyTypes : new[] { typeof(string) });
				if (oMethod == null) {
					Console.Error.WriteLine("Ismeretlen tulajdonság vagy metódus: " + cArg);
					return 2;
				}
				var oResult = oMethod.Invoke(oMail, cValue == null ? null : new object[] { cValue });
				Console.WriteLine(cName + ": " + oResult);
				Console.WriteLine("cMessage: " + oMail.cMessage);
				Console.WriteLine("cConnectionInfo: " + oMail.cConnectionInfo);
			}
			return 0;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Helpers that turn managed values into the comma-separated text passed to the native record
/// calls.
/// </summary>
public class UsageStatisticsUtils
{
    /// <summary>
    /// Null becomes the text "null". Decimal, double and float values above 0.1 in magnitude keep
    /// at most three decimals, so 2.71828 gives "2.718". Smaller values keep full precision, so
    /// 0.01234 stays "0.01234". All of this uses invariant culture, so the decimal point is never a
    /// comma.
    /// </summary>
    public static string Convert(object parameter)
    {
        // Due to the win32 inability to handle null strings, we have to handle the special case when a code have tried to send a null in one of the arguments
        object workaround_parameterForNull = parameter ?? "null";

        string convertedParameter = "";

        // Check if the argument is a number of some sort to avoid formatting strings.
        if (workaround_parameterForNull is decimal || workaround_parameterForNull is double || workaround_parameterForNull is float)
        {
            // Restrict to 3 signficant decimals
            convertedParameter = Math.Abs(System.Convert.ToDouble(workaround_parameterForNull)) > 0.1
                ? String.Format(CultureInfo.InvariantCulture, "{0:0.###}", workaround_parameterForNull)
                : String.Format(CultureInfo.InvariantCulture, "{0}", workaround_parameterForNull);
        }
        else
        {
            // Other types use their own ToString, which may depend on the current culture, for
            // example for DateTime.
            convertedParameter = workaround_parameterForNull.ToString();
        }

        return convertedParameter;
    }

    /// <summary>
    /// Joins the converted values with "," and no spaces, so { 1, 2.5, null } gives "1,2.5,null".
    /// Commas inside values are not escaped. A null sequence throws, and an empty sequence gives an
    /// empty string.
    /// </summary>
    public static string ProduceKeyValueString(IEnumerable<object> arguments)
    {
        var argumentsList = arguments.ToList();
        if (argumentsList.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        // Stops one short so the last item is appended without a trailing comma.
        for (int i = 0; i < argumentsList.Count - 1; i++)
        {
            builder.Append(Convert(argumentsList[i]));
            builder.Append(",");
        }
        builder.Append(Convert(argumentsList.Last()));

        return builder.ToString();
    }

    /// <summary>
    /// Returns the ".tobii" folder under the current user's profile. This is the default database
    /// folder when no path is given.
    /// </summary>
    public static string GetTobiiUserProfilePath()
    {
        // On windows - "C:/Users/Active User/.tobii"
        // On mac - "/Users/Active User/.tobii"
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tobii");
    }
}

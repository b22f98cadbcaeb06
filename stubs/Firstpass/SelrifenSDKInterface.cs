// Stand-in for the channel SDK (sign-in and analytics): it records every event it is sent and
// answers the init state and failure text a test or the example sets.
using System.Collections.Generic;

public static class SelrifenSDKInterface
{
    public static int initState = 0;
    public static string initFailInfo = string.Empty;
    public static readonly List<KeyValuePair<int, string>> events = new List<KeyValuePair<int, string>>();
    public static int koreaDownloadCompleted = 0;

    public static void SendLogToBI(int eventId, string param)
    {
        lock (events) events.Add(new KeyValuePair<int, string>(eventId, param));
    }

    public static T CallStaticMethod<T>(string method)
    {
        object ret = null;
        if (method == "GetSDKInitState") ret = initState;
        else if (method == "GetSDKInitFailInfo") ret = initFailInfo;
        return ret is T ? (T)ret : default(T);
    }

    public static void KoreaStatistics_CompelteDownloadingResource()
    {
        koreaDownloadCompleted++;
    }
}

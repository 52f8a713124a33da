/*
 * Fetches a JSON firmware description over HTTP with Basic authentication and passes its version
 * string to the intro animation. CheckVersion starts the GetText coroutine, which picks the
 * internal or release source from DeviceStatus, parses the reply into Firmware and calls
 * IntroAnimation.HandleFirmwareCheck; a failed request is only logged.
 */
using UnityEngine;
using UnityEngine.Networking;

using System.Text;


[System.Serializable]
public class Firmware
{
  public string Version;
  public string URL;
}

public class FirmwareVersion : MonoBehaviour
{
  public static FirmwareVersion instance;

  void Awake()
  {

  }

  public void CheckVersion()
  {

    StartCoroutine(GetText());
  }

  string authenticate(string username, string password)
  {
    var auth = username + ":" + password;

    // Basic auth sends "user:password" as ISO-8859-1 bytes in Base64, e.g. "a:b" becomes "YTpi".
    auth = System.Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(auth));
    auth = "Basic " + auth;
    return auth;
  }

  System.Collections.IEnumerator GetText()
  {
    var url = "https://api.bitbucket.org/2.0/repositories/example-ota/InternalTesting/src/master/OTAupdate.json?raw";
    var releaseURL = "https://api.bitbucket.org/2.0/repositories/example-ota/updates/src/master/OTAupdate.json?raw";
    var _url = "";

    var auth = authenticate("example-ota", "<APP_PASSWORD>");

    if (DeviceStatus.instance.internalApp)
    {
      _url = url;
    }
    else
    {
      _url = releaseURL;
    }

    UnityWebRequest www = UnityWebRequest.Get(_url);
    www.SetRequestHeader("AUTHORIZATION", auth);
    yield return www.SendWebRequest();

    if (www.result != UnityWebRequest.Result.Success)
    {
      Debug.Log(www.error);
    }
    else
    {
      var jsonStr = www.downloadHandler.text;
      // JsonUtility fills Version and URL by matching JSON keys; only Version is read here.
      Firmware jsonObj = JsonUtility.FromJson<Firmware>(jsonStr);

      IntroAnimation.instance.HandleFirmwareCheck(jsonObj.Version);
    }
  }

}

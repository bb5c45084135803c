namespace Nordetra.Data
{
  using System;

  public enum XHaPolicy
  {
    None,
    All,
  }

  /// <summary>
  /// Parses a RabbitMQ URL such as amqp://user:password@host/?x-ha-policy=all
  /// </summary>
  public class RabbitMQUrlBuilder
  {
    public string Host { get; private set; }
    public string Username { get; private set; }
    public string Password { get; private set; }
    public XHaPolicy XHaPolicy { get; private set; }

    public RabbitMQUrlBuilder(string url)
    {
      var uri = new Uri(url);
      Host = uri.Host;

      if (uri.UserInfo != String.Empty)
      {
        var userInfo = uri.UserInfo.Split(new[] { ':' }, 2);
        Username = Uri.UnescapeDataString(userInfo[0]);
        Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : null;
      }

      foreach (var pair in uri.Query.TrimStart('?').Split('&'))
      {
        var parts = pair.Split(new[] { '=' }, 2);
        if (parts.Length == 2 && parts[0] == "x-ha-policy" && parts[1] == "all")
        {
          XHaPolicy = XHaPolicy.All;
        }
      }
    }
  }
}

/*
 * Event arguments that carry one API identifier string, set once when the object is built.
 */
using System;
using quadavan.ExternalController;

namespace quadavan.ExternalController
{
  public class ApiEventArgs : EventArgs
  {
    public string ApiUid { get; private set; }
    public ApiEventArgs(string key)
    {
      ApiUid = key;
    }

  }
}

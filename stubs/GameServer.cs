// Stand-in for the game's server, which is not rebuilt: it prints each action it gets and answers
// RESULT_OK on the next frame, with a gem purchase's own id in stringParam1.
using System;
using Newtonsoft.Json;
using UnityEngine;

public static class GameServer {
  public static void Send(ActionData data, Action<ActionResponse> callback) {
    Debug.Log("server got: " + JsonConvert.SerializeObject(data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
    ActionResponse response = new ActionResponse();
    response.intParam1 = Constants.RESULT_OK;
    if (data.action == Constants.ACTION_BUY_GEMS_GOOGLE_PLAY) {
      response.stringParam1 = data.stringParam1;
    } else if (data.action == Constants.ACTION_BUY_GEMS_AMAZON) {
      response.stringParam1 = data.stringParam2;
    } else if (data.action == Constants.ACTION_BUY_GEMS_SAMSUNG) {
      response.stringParam1 = data.strList[0];
    }
    Host.Later(() => callback?.Invoke(response));
  }
}

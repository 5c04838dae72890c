/*
 * Keeps a chat thread between the player and the game's server as a JSON array saved in
 * PlayerPrefs under "msg", and shows it as a stack of bubbles in a sliding panel. Initiate starts
 * CheckForMessages, which appends newer server messages and sets the notification flag, then
 * builds the feed once and resends unsent entries. OpenMessage and CloseMsg slide the panel in and
 * out, taking turns with the menu through its movingAnimation flag. SendMsg adds a bubble and
 * starts SendToServer, which saves the entry as unsent first and marks it sent on success.
 * padding_top, the next bubble's y offset, is shared by CreateMsgFeed and SendMsg.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using Firebase.Analytics;

public class CoreMessage : MonoBehaviour {

	public CoreMenuManager menu;

	public GameObject notification;
	public GameObject prefabMsgUser;
	public GameObject prefabMsgLoop;
	public GameObject MsgContainer;
	public GameObject MsgBg;
	public GameObject MsgBody;
	public GameObject ListOfMsg;
	public InputField InputMsg;
	private float max_width_msg = 600f;

	/// <summary>
	/// Set by OpenMessage and cleared only at the end of ClosingMsg, so a second open is ignored
	/// until the close finishes.
	/// </summary>
	private bool onMessage;
	private bool msgFeedCreated;
	private float padding_top;
	/// <summary>
	/// Height available for the list; when the bubbles are taller, the list is shifted up so the
	/// newest one shows.
	/// </summary>
	private float max_ListOfMsg;

	public void Initiate()
	{
		this.notification.SetActive(PlayerPrefs.HasKey("notification"));
		this.gameObject.SetActive(true);
		this.StartCoroutine(CheckForMessages());
	}

	private IEnumerator CheckForMessages()
	{
		yield return new WaitForSeconds(0.5f);

		// Scans from the end for the newest entry with a "mid", which only server entries carry.
		// Example: [loop mid 4, user, user] gives 4; the starting thread has no "mid", so the
		// value stays 0.
		int min_id = 0;
		JSONNode json_msg = JSON.Parse(CoreStaticData.init_json_msg);
		if (PlayerPrefs.HasKey("msg"))
		{
			json_msg = JSON.Parse(PlayerPrefs.GetString("msg"));
			int count_msg = json_msg.Count;
			for(int i = count_msg-1; i >= 0 ; i--)
			{
				if (json_msg[i]["mid"] != null)
				{
					min_id = json_msg[i]["mid"].AsInt;
					break;
				}
			}
		}

		string url = CoreConst.API_SERVER + "messages/" + CoreConst.APP_ID + "/" + CoreStaticData._userName + "/" + min_id;
		WWW www = new WWW(url);
		yield return www;
		// On a request error or an unparsable reply the thread is left as is, but the feed is
		// still built and retries still start.
		if (string.IsNullOrEmpty(www.error))
		{
			JSONNode data = JSON.Parse(www.text);
			if (data != null)
			{
				int data_count = data.Count;
				if (data_count > 0)
				{
					// Merged into the thread as saved now, which a send may have changed during the
					// request.
					json_msg = JSON.Parse(PlayerPrefs.GetString("msg", CoreStaticData.init_json_msg));
					notification.SetActive(true);
					PlayerPrefs.SetInt("notification", 1);
					for (int i = 0; i < data_count; i++)
					{
						// Indexing with -1 appends a new node to the array in SimpleJSON; Count -
						// 1 then addresses that new entry to fill in its text and id.
						json_msg[-1]["from"] = "loop";
						json_msg[json_msg.Count - 1]["msg"] = data[i]["msg"];
						json_msg[json_msg.Count - 1]["mid"] = data[i]["mid"];
					}
					PlayerPrefs.SetString("msg", json_msg.ToString());
				}
			}
		}
		// Built after the merge so that fetched messages appear in the feed.
		CreateMsgFeed();
		SendRemainingMsg();
		// With initialization true the coroutine ends at once, so startup shows no animation.
		StartCoroutine(OpeningMessage(true));
	}

	public void OpenMessage()
	{
		if (this.onMessage)
		{
			return;
		}
		CreateMsgFeed();
		this.onMessage = true;

		if (PlayerPrefs.HasKey("notification"))
		{
			PlayerPrefs.DeleteKey("notification");
		}
		this.notification.SetActive(false);
		menu.PlaySound("open");
		StartCoroutine(OpeningMessage());
	}

	private IEnumerator OpeningMessage(bool initialization = false)
	{
		if (initialization)
		{
			yield break;
		}
		// Waits for any other menu animation, then claims the flag so CloseMsg is ignored until
		// this one ends.
		while(menu.movingAnimation)
		{
			yield return null;
		}
		menu.isOnMap = false;
		menu.movingAnimation = true;
		this.MsgContainer.SetActive(true);
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(this.MsgBg, true, 0.6f, 0.7f));
		this.MsgBody.SetActive(true);

		RectTransform rect = this.MsgBody.GetComponent<RectTransform>();		
		// The body starts inset 300 from the left and 500 from the top, and the curve moves both
		// insets to 20. Example: at curve value 1, offsetMin.x is 300 - 280 = 20 and offsetMax.y
		// is 480 - 500 = -20.
		float top = 500f;
		float left = 300f;
		rect.offsetMin = new Vector2(left, 290f);
		rect.offsetMax = new Vector2(-20f, -top);

		float t = 0f;
		float dy = top - 20f;
		float dx = left - 20f;
		float duration = 0.3f;
		while (t < 1f)
		{
			// t runs from 0 to 1 over 0.3 seconds and can pass 1 slightly on the last frame.
			t += Time.deltaTime / duration;
			rect.offsetMin = new Vector2(left - menu.MoveWithBounce.Evaluate(t) * dx, 290f);
			rect.offsetMax = new Vector2(-20f, menu.MoveWithBounce.Evaluate(t) * dy - top);
			if (Mathf.Abs(padding_top) > max_ListOfMsg)
			{
				ListOfMsg.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, Mathf.Abs(padding_top) - max_ListOfMsg + 80f);
			}
			yield return null;
		}
		yield return new WaitForSeconds(0.7f - duration);
		menu.movingAnimation = false;
		yield break;
	}

	private void CreateMsgFeed()
	{
		if (this.msgFeedCreated)
		{
			return;
		}
		// Screen height minus fixed margins totalling 550. Example: screenHeight 1400 gives 850.
		max_ListOfMsg = menu.screenHeight - 290f - 20f - 110f - 130f;
		float width = ListOfMsg.GetComponent<RectTransform>().sizeDelta.x;
		this.msgFeedCreated = true;

		JSONNode json_msg = JSON.Parse(CoreStaticData.init_json_msg);
		if (PlayerPrefs.HasKey("msg"))
		{
			json_msg = JSON.Parse(PlayerPrefs.GetString("msg"));
		}

		padding_top = 0f;
		int length = json_msg.Count;
		for(int i = 0; i < length; i++)
		{
			GameObject prefab;
			string type = json_msg[i]["from"];
			// Only "user" entries use the user bubble; any other or missing "from" uses the server
			// bubble.
			if (type == "user")
			{
				prefab = Instantiate(this.prefabMsgUser);
			}
			else
			{
				prefab = Instantiate(this.prefabMsgLoop);
			}
			prefab.transform.SetParent(ListOfMsg.transform, false);
			prefab.GetComponentsInChildren<Text>()[0].text = json_msg[i]["msg"];

			// Measured after the text is set. Example: a text height of 40 gives a bubble 100
			// high, and the next bubble starts 110 lower, leaving a gap of 10.
			float height_message = prefab.GetComponentsInChildren<Text>()[0].preferredHeight;
			float width_message = prefab.GetComponentsInChildren<Text>()[0].preferredWidth;

			if (width_message > max_width_msg)
			{
				width_message = max_width_msg;
			}

			prefab.GetComponent<RectTransform>().sizeDelta = new Vector2(width_message + 60f, height_message + 60f);
			prefab.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, padding_top);
			RectTransform textRect = prefab.GetComponentInChildren<Text>().GetComponent<RectTransform>();
			textRect.sizeDelta = new Vector2(textRect.sizeDelta.x, height_message);
			padding_top -= height_message + 70f;
		}

		ListOfMsg.GetComponent<RectTransform>().sizeDelta = new Vector2(width, Mathf.Abs(padding_top));
		if (Mathf.Abs(padding_top) > max_ListOfMsg)
		{
			// Shifts the list so that its bottom shows, plus 80. Example: content of 1000 with 850
			// available gives y = 230.
			ListOfMsg.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, Mathf.Abs(padding_top) - max_ListOfMsg + 80f);
		}
	}

	private void SendRemainingMsg()
	{
		if (!PlayerPrefs.HasKey("msg"))
		{
			return;
		}
		JSONNode json_msg = JSON.Parse(PlayerPrefs.GetString("msg"));
		int length = json_msg.Count;
		for(int i = 0; i < length; i++)
		{
			// Only entries marked "no" are resent, and they are passed their index so that
			// SendToServer updates them instead of appending; server entries have no "sent" key.
			if (json_msg[i]["sent"] != null && json_msg[i]["sent"] == "no")
			{
				StartCoroutine(SendToServer(json_msg[i]["msg"], i));
			}
		}
	}

	public void SendMsg()
	{
		string msg_to_be_sent = this.InputMsg.text;
		// Empty input does nothing; the two commands below run before the input is cleared and are
		// neither shown nor sent.
		if (msg_to_be_sent == string.Empty)
		{
			return;
		}
		
		// Hacks to bonus, tutos, etc.
		if (msg_to_be_sent == "/hints")
		{
			CoreSaveManager.AddRemoveBonus("hint", 10);
			return;
		}
		if (msg_to_be_sent == "/tuto")
		{
			PlayerPrefs.DeleteKey("tuto1");
			PlayerPrefs.DeleteKey("tuto2");
			PlayerPrefs.DeleteKey("tuto3");
			PlayerPrefs.DeleteKey("tuto4");
			PlayerPrefs.DeleteKey("tuto5");
			PlayerPrefs.DeleteKey("tuto6");
			PlayerPrefs.DeleteKey("tuto7");
			return;
		}

		menu.PlaySound("open");
		this.InputMsg.text = string.Empty;

		GameObject prefab = Instantiate(this.prefabMsgUser);
		prefab.transform.SetParent(ListOfMsg.transform, false);
		prefab.GetComponentsInChildren<Text>()[0].text = msg_to_be_sent;

		float height_message = prefab.GetComponentsInChildren<Text>()[0].preferredHeight;
		float width_message = prefab.GetComponentsInChildren<Text>()[0].preferredWidth;

		if (width_message > max_width_msg)
		{
			width_message = max_width_msg;
		}

		prefab.GetComponent<RectTransform>().sizeDelta = new Vector2(width_message + 60f, height_message + 60f);
		prefab.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, padding_top);
		padding_top -= height_message + 70f;

		float width = ListOfMsg.GetComponent<RectTransform>().sizeDelta.x;
		ListOfMsg.GetComponent<RectTransform>().sizeDelta = new Vector2(width, Mathf.Abs(padding_top));
		if (Mathf.Abs(padding_top) > max_ListOfMsg)
		{
			ListOfMsg.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, Mathf.Abs(padding_top) - max_ListOfMsg + 80f);
		}

		// The coroutine runs to its first yield inside this call, so the unsent entry is already
		// saved when SendMsg returns.
		StartCoroutine(SendToServer(msg_to_be_sent));
	}

	/// <summary>
	/// Sends a new message, or retries the unsent entry at index.
	/// </summary>
	private IEnumerator SendToServer(string msg, int index = -1)
	{
		JSONNode json_msg = JSON.Parse(CoreStaticData.init_json_msg);
		if (PlayerPrefs.HasKey("msg"))
		{
			json_msg = JSON.Parse(PlayerPrefs.GetString("msg"));
		}
		// A new message is stored as unsent before the request, so a message lost on failure or
		// quit is retried by SendRemainingMsg on the next start.
		if (index < 0)
		{
			json_msg[-1]["from"] = "user";
			index = json_msg.Count - 1;
			json_msg[index]["msg"] = msg;
			json_msg[index]["sent"] = "no";
			PlayerPrefs.SetString("msg", json_msg.ToString());
		}

		// The text is URL-escaped into the last path segment; a retry sends the stored text.
		string url = CoreConst.API_SERVER + "sendmessage/" + CoreConst.APP_ID + "/" + CoreStaticData._userName + "/" + WWW.EscapeURL(msg);
		WWW www = new WWW(url);
		yield return www;
		// On failure the entry stays "no" and is retried at the next start. This relies on entries
		// only being appended, so that index still names this entry.
		if (string.IsNullOrEmpty(www.error))
		{
			// Marks its own entry as sent, in the thread as saved now, which other sends may have
			// changed meanwhile.
			json_msg = JSON.Parse(PlayerPrefs.GetString("msg"));
			json_msg[index]["sent"] = "yes";
			PlayerPrefs.SetString("msg", json_msg.ToString());
		}
		yield break;
	}

	public void CloseMsg()
	{
		if (this.menu.movingAnimation)
		{
			return;
		}
		StartCoroutine(ClosingMsg());
	}

	private IEnumerator ClosingMsg()
	{
		this.menu.movingAnimation = true;
		StartCoroutine(CoreStaticMove.ChangeObjectOpacity(this.MsgBg, false, 0f, 0.7f));

		RectTransform rect = this.MsgBody.GetComponent<RectTransform>();
		
		float top = 500f;
		float left = 300f;
		rect.offsetMin = new Vector2(left, 290f);
		rect.offsetMax = new Vector2(-20f, -top);
 
		float t = 0f;
		float dy = top - 20f;
		float dx = left - 20f;
		float duration = 0.3f;
		while (t < 1f)
		{
			t += Time.deltaTime / duration;
			// Mirrors the opening: the curve is read at 1 - t, so the same slide runs backwards.
			rect.offsetMin = new Vector2(left - this.menu.MoveWithBounce.Evaluate(1f - t) * dx, 290f);
			rect.offsetMax = new Vector2(-20f, this.menu.MoveWithBounce.Evaluate(1f - t) * dy - top);
			yield return null;
		}
		// The body hides right after the slide; the container, the flags and the map state wait
		// out the remaining 0.4 seconds.
		this.MsgBody.SetActive(false);
		yield return new WaitForSeconds(0.7f - duration);
		this.menu.movingAnimation = false;
		this.MsgContainer.SetActive(false);
		this.menu.isOnMap = true;
		this.onMessage = false;
		yield break;
	}
}

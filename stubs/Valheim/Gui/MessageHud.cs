// Stand-in for the game's MessageHud: centre messages and the top-left message feed.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    /// <summary>Every message shown (centre or top-left), for the host to print.</summary>
    public static Action<MessageType, string> HostOut;

    public TMP_Text m_messageCenterText;
    public float m_maxCenterTime = 4f;
    public float m_maxTopLeftTime = 4f;

    private float m_centerTimer;
    private readonly Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    private readonly List<MsgData> m_topLeft = new List<MsgData>();
    private readonly List<float> m_topLeftTimes = new List<float>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool hideAmount = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        string shown = amount > 1 && !hideAmount ? text + " x" + amount : text;
        if (type == MessageType.TopLeft)
        {
            // Top-left messages are only queued here and aged out in Update. Nothing draws them,
            // unlike the game's top-left feed with icons, so they reach the player only through
            // HostOut.
            m_msgQeue.Enqueue(new MsgData { m_icon = icon, m_text = text, m_amount = amount });
        }
        else
        {
            if (m_messageCenterText != null) m_messageCenterText.text = shown;
            m_centerTimer = 0f;
        }
        HostOut?.Invoke(type, shown);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_centerTimer += dt;
        if (m_centerTimer > m_maxCenterTime && m_messageCenterText != null) m_messageCenterText.text = "";
        while (m_msgQeue.Count > 0 && m_topLeft.Count < 4)
        {
            m_topLeft.Add(m_msgQeue.Dequeue());
            m_topLeftTimes.Add(0f);
        }
        for (int i = m_topLeft.Count - 1; i >= 0; i--)
        {
            m_topLeftTimes[i] += dt;
            if (m_topLeftTimes[i] > m_maxTopLeftTime) { m_topLeft.RemoveAt(i); m_topLeftTimes.RemoveAt(i); }
        }
    }
}

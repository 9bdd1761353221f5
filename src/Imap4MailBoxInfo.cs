using System;

namespace Expand.Net
{
  /// <summary>
  /// Holds the status counters and flags of one IMAP mailbox. Every field has a plain property, so
  /// Clone copies values only and shares nothing with the source.
  /// </summary>
  public class Imap4MailBoxInfo
  {
    private string name;                // имя почтового ящика
    private int recentMessages;         // количество сообщений, которые поступили после последней синхронизации
    private int firstUnseen;            // порядковый номер первого непрочитанного сообщения
    private int existsMessages;         // количество сообщений в папке
    private bool readOnly;              // признак, открыта ли почтовая папка в режиме "только чтение"
    private MailMessageFlags flags;     // флаги сообщений в папке
    private MailMessageFlags changeableFlags;   // флаги, которые могут быть установлены для сообщения
    private string uIDValidity;         // целочисленный идентификатора последовательности идентификаторов сообщений;
    private int uIDNext;                // предполагаемый идентификатор следующего нового сообщения для папки
    private int unseenMessages;         // количество непрочитанных сообщений

    /// <summary>
    /// A null clone gets a new base instance. A derived class can create its own type first and
    /// then call this to fill in the base fields.
    /// </summary>
    protected virtual void CreateMailBoxInfo(ref Imap4MailBoxInfo clone)
    {
      if (clone == null)
      {
        clone = new Imap4MailBoxInfo();
      }
      // копируем все поля
      clone.Name = Name;
      clone.RecentMessages = RecentMessages;
      clone.FirstUnseen = FirstUnseen;
      clone.ExistsMessages = ExistsMessages;
      clone.ReadOnly = ReadOnly;
      clone.Flags = Flags;
      clone.ChangeableFlags = ChangeableFlags;
      clone.UIDValidity = UIDValidity;
      clone.UIDNext = UIDNext;
      clone.UnseenMessages = UnseenMessages;
    }

    /// <summary>
    /// Clear fixes the starting state: both strings empty, every counter zero, no flags and not
    /// read-only.
    /// </summary>
    public Imap4MailBoxInfo()
    {
      Clear();
    }

    virtual public void Clear()
    {
      // Name and UIDValidity reset to empty strings rather than null, so callers can read them
      // without a null check.
      name = String.Empty;
      recentMessages = 0;
      firstUnseen = 0;
      existsMessages = 0;
      readOnly = false;
      flags = MailMessageFlags.None;
      changeableFlags = MailMessageFlags.None;
      uIDValidity = String.Empty;
      uIDNext = 0;
      unseenMessages = 0;
    }
    /// <summary>
    /// Builds the copy through the virtual CreateMailBoxInfo, so an override decides the runtime
    /// type of the result.
    /// </summary>
    public Imap4MailBoxInfo Clone()
    {
      Imap4MailBoxInfo clone = null;
      CreateMailBoxInfo(ref clone);
      return clone;
    }



    /// <summary>
    /// Имя почтового ящика
    /// </summary>
    public string Name { get { return name; } set { name = value; } }
    /// <summary>
    /// кол-во существующих сообщений в папке
    /// </summary>
    public int ExistsMessages { get { return existsMessages; } set { existsMessages = value; } }
    /// <summary>
    /// кол-во сообщений, которые поступили после последней синхронизации
    /// </summary>
    public int RecentMessages { get { return recentMessages; } set { recentMessages = value; } }
    /// <summary>
    /// порядковый номер первого непрочитанного сообщения
    /// </summary>
    public int FirstUnseen { get { return firstUnseen; } set { firstUnseen = value; } }
    public bool ReadOnly { get { return readOnly; } set { readOnly = value; } }
    public MailMessageFlags Flags { get { return flags; } set { flags = value; } }
    public MailMessageFlags ChangeableFlags { get { return changeableFlags; } set { changeableFlags = value; } }
    /// <summary>
    /// UIDValidity is kept as text, not as a number.
    /// </summary>
    public string UIDValidity { get { return uIDValidity; } set { uIDValidity = value; } }
    public int UIDNext { get { return uIDNext; } set { uIDNext = value; } }
    /// <summary>
    /// кол-во непрочитанных сообщений
    /// </summary>
    public int UnseenMessages { get { return unseenMessages; } set { unseenMessages = value; } }

  }
}

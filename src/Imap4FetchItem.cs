/*
 * Holds one parsed FETCH data item: its upper-cased name, its bracketed section text and the text
 * between angle brackets, the last two empty until the parser sets them.
 */
namespace Expand.Net {
  public class Imap4FetchItem {
    private string name;
    private string section;
    private string partial;

    public Imap4FetchItem(string name) {
      this.name = name;
      section = string.Empty;
      partial = string.Empty;
    }

    public string Name {
      get { return name; }
      set { name = value; }
    }

    public string Section {
      get { return section; }
      set { section = value; }
    }

    public string Partial {
      get { return partial; }
      set { partial = value; }
    }
  }
}

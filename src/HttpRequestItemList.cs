namespace Expand.Net
{
	using System.Collections;

	/// <summary>
	/// The parts that make up the body of an HTTP request, sent one after another.
	/// </summary>
	public class HttpRequestItemList : CollectionBase
	{
		/// <summary>
		/// Adds text, encoded with the request's CharSet when it is sent.
		/// </summary>
		public void AddTextData(string text)
		{
			List.Add(text);
		}
	}
}

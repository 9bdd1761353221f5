using System;
using System.Collections;
using System.ComponentModel;

namespace Expand.Net
{
	/// <summary>
	/// Implements a list of message bodies
	/// </summary>
	[Editor("Expand.Net.Design.MessageBodiesEditor, Expand.Net.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
	[ListBindable(BindableSupport.No)]
	public class MessageBodyList : CollectionBase, IDisposable
	{
		// owner message
		private MailMessage owner;
		
		/// <summary>
		/// Destructor
		/// </summary>
		~MessageBodyList()
		{
			// The finalizer passes false, so it never clears or disposes the bodies; only an
			// explicit Dispose does that.
			Dispose(false);
		}

		/// <summary>
		/// Find the specified body in the list
		/// </summary>
		internal int IndexOf(MessageBody body)
		{
			return InnerList.IndexOf(body);
		}

		/// <summary>
		/// Dispose all bodies and clear all refecences if disposing
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Clear();
			}
		}

		/// <summary>
		/// Overriding OnClear method
		/// </summary>
		protected override void OnClear()
		{
			base.OnClear();
			// Runs before the inner list is emptied, so every body is still reachable here to be
			// disposed and detached.
			foreach (MessageBody body in InnerList)
			{
				body.Dispose();
				body.owner = null;
			}
		}

		/// <summary>
		/// Overriding OnClearComplete method
		/// </summary>
		protected override void OnClearComplete()
		{
			base.OnClearComplete();
			// One owner notification for the whole clear, not one per body.
			Update();
		}

		/// <summary>
		/// Overriding OnRemoveComplete method
		/// </summary>
		protected override void OnRemoveComplete(int index, object theValue)
		{
			base.OnRemoveComplete(index, theValue);
			((MessageBody)theValue).Dispose();
			((MessageBody)theValue).owner = null;
			// A removed body is disposed and detached, so it must not be reused after removal.
			Update();
		}

		/// <summary>
		/// Overriding OnInsertComplete method
		/// </summary>
		protected override void OnInsertComplete(int index, object theValue)
		{
			base.OnInsertComplete(index, theValue);
			((MessageBody)theValue).owner = this;
			Update();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public MessageBodyList(MailMessage owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Notifying owner of the any changes
		/// </summary>
		public void Update()
		{
			if (Owner != null)
			{
				Owner.Update();
			}
		}

		/// <summary>
		/// Add a body to list
		/// </summary>
		public void Add(MessageBody body)
		{
			List.Add(body);
		}

		/// <summary>
		/// Add a bodies to list
		/// </summary>
		public void AddRange(MessageBody[] bodies)
		{
			foreach (MessageBody body in bodies)
				Add(body);
		}

		/// <summary>
		/// Add a text body
		/// </summary>
		public TextBody AddText(string text)
		{
			TextBody textBody = new TextBody();
			Add(textBody);
			// Clear runs after Add, so the owner is notified once for the insert and again by
			// whatever Clear triggers.
			textBody.Clear();
			textBody.Strings = StringUtils.GetStringArray(text);
			// A preferred encoding is chosen from the text only when none is set yet.
			if (textBody.Encoding == EncodeMethod.None)
			{
				using (Encoder encoder = new Encoder())
					textBody.Encoding = encoder.GetPreferredEncoding(text);
			}
			return textBody;
		}

		/// <summary>
		/// Add a html body
		/// </summary>
		public TextBody AddHtml(string html)
		{
			TextBody textBody = AddText(html);
			textBody.ContentType = "text/html";
			return textBody;
		}

		/// <summary>
		/// Add a multipart body
		/// </summary>
		public MultipartBody AddMultipart()
		{
			MultipartBody multipartBody = new MultipartBody();
			Add(multipartBody);
			multipartBody.Clear();
			return multipartBody;
		}

		/// <summary>
		/// Add a attachment
		/// </summary>
		public AttachmentBody AddAttachment(string fileName)
		{
			AttachmentBody attachmentBody = new AttachmentBody();
			Add(attachmentBody);
			attachmentBody.Clear();
			attachmentBody.FileName = fileName;
			return attachmentBody;
		}

		/// <summary>
		/// Add an image
		/// </summary>
		public ImageBody AddImage(string fileName)
		{
			ImageBody imageBody = new ImageBody();
			Add(imageBody);
			imageBody.Clear();
			imageBody.FileName = fileName;
			return imageBody;
		}

		/// <summary>
		/// Move body from current index to new index
		/// </summary>
		public void Move(int curIndex, int newIndex)
		{
			if (curIndex != newIndex)
			{
				// Works on InnerList directly, so no insert or remove hooks run and the body is
				// neither disposed nor re-owned; Update is called once instead.
				object body = InnerList[curIndex];
				InnerList.RemoveAt(curIndex);
				InnerList.Insert(newIndex, body);
				Update();
			}
		}

		/// <summary>
		/// Copy all bodies to another body list
		/// </summary>
		public void CopyTo(MessageBodyList bodies)
		{
			// The target is cleared first, which disposes its current bodies; passing this list as
			// its own target empties it before copying.
			bodies.Clear();
			foreach (MessageBody msgBody in this)
				bodies.Add(msgBody.Clone());
		}

		/// <summary>
		/// Remove a body from list
		/// </summary>
		public void Remove(MessageBody body)
		{
			List.Remove(body);
		}
		
		/// <summary>
		/// Get body by its index
		/// </summary>
		public MessageBody this[int index]
		{
			get { return (MessageBody)InnerList[index]; }
		}

		/// <summary>
		/// Gets owner message
		/// </summary>
		public MailMessage Owner
		{
			get { return owner; }
		}

		/// <summary>
		/// Public dispose
		/// </summary>
		public void Dispose()
		{
			// Clearing disposes every body; SuppressFinalize skips the finalizer that would only
			// repeat a no-op.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}

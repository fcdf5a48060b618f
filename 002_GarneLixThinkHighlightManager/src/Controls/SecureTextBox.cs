using System;
using System.Security;
using System.Windows.Forms;

namespace GarneLix.ThinkHighlight.Manager.Controls
{
	/// <summary>
	/// A text box whose SecureText holds what is typed in it.
	/// </summary>
	public class SecureTextBox : TextBox
	{
		private SecureString _secureText = new SecureString();

		public SecureString SecureText
		{
			get { return _secureText; }
			set { _secureText = value ?? new SecureString(); }
		}

		protected override void OnTextChanged(EventArgs e)
		{
			_secureText.Clear();
			foreach (char c in Text)
				_secureText.AppendChar(c);
			base.OnTextChanged(e);
		}
	}
}

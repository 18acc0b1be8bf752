/*
 * Menu entry for one feed item that keeps the item's title, link and creator beside its displayed
 * text; updateData fills them in and updateMenuView builds the text from them.
 */
using System.Windows.Forms;

namespace TattleTale
{
	public class TattleTaleMenuItem : MenuItem
	{
		private string link;
		private string title;
		private string source;


		public TattleTaleMenuItem()
		{
		}

		public string Title
		{

			get 
			{
				return this.title;
			}
		
			set 
			{
				this.title = value;
			}
		}

		public string Source
		{
			get 
			{
				return this.source;
			}
			set 
			{
				this.source = value;
			}

		}


		public string Link
		{
			get 
			{
				return this.link;
			}
			set 
			{
				this.link = value;
			}
		}
	}
}

/*
 * Supplies a fixed two-string skin description through a read-only property.
 */
namespace DevExpress.UserSkins {
	public class TabSkin
	{
		public TabSkin() { }

		public string[] SkinInfo1
		{
			// Each read returns a new array, so caller edits never persist.
			get { return new string[]{"Modified DevExpress Style", "modified devexpress style."}; }
		}
		
	}
}

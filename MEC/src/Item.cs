using System.Collections;
using LANDETRO.ML.MiddleMan;

namespace MEC.QAS
{
	/// <summary>A queued message's properties, by name; a missing property reads as null.</summary>
	public class Item
	{
		public Item(IMiddleManPropertyBagEnum propertyBag)
		{
			Properties = new Hashtable();
			string name;
			object value;
			while (propertyBag.Next(out name, out value))
			{
				Properties[name] = value;
			}
		}

		public Hashtable Properties { get; private set; }

		/// <summary>The property as T; defaultValue when the message has none.</summary>
		public T GetValue<T>(string name, T defaultValue)
		{
			object value = Properties[name];
			return null == value ? defaultValue : (T)value;
		}
	}
}

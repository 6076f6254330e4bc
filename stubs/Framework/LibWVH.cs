// Stand-in for the control panel's library (Minonex.Lib.WVH): the dictionary that crosses the plug-in boundary, and validation.
using System;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Minonex.Lib.WVH
{
	[Serializable]
	public class EDictionary : IEnumerable
	{
		private Hashtable m_table;

		public EDictionary() : this(new Hashtable())
		{
		}

		private EDictionary(Hashtable table)
		{
			m_table = table;
		}

		public object this[object key]
		{
			get { return m_table[key]; }
			set { m_table[key] = value; }
		}

		public int Count
		{
			get { return m_table.Count; }
		}

		public ICollection Keys
		{
			get { return m_table.Keys; }
		}

		public ICollection Values
		{
			get { return m_table.Values; }
		}

		public void Add(object key, object value)
		{
			m_table.Add(key, value);
		}

		public IEnumerator GetEnumerator()
		{
			return m_table.GetEnumerator();
		}

		public static implicit operator EDictionary(Hashtable table)
		{
			return table == null ? null : new EDictionary(table);
		}

		public static implicit operator Hashtable(EDictionary dict)
		{
			return dict == null ? null : dict.m_table;
		}

		public static EDictionary Class2EDictionary(object obj)
		{
			EDictionary dict = new EDictionary();
			foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				dict.Add(f.Name, f.GetValue(obj));
			foreach (PropertyInfo p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
				if (p.CanRead && p.GetIndexParameters().Length == 0)
					dict.Add(p.Name, p.GetValue(obj, null));
			return dict;
		}

		public static object EDictionary2Class(EDictionary dict, object obj)
		{
			Type type = obj.GetType();
			foreach (DictionaryEntry e in dict.m_table)
			{
				string name = e.Key.ToString();
				FieldInfo f = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
				PropertyInfo p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
				if (f != null)
					f.SetValue(obj, Convert(e.Value, f.FieldType));
				else if (p != null && p.CanWrite)
					p.SetValue(obj, Convert(e.Value, p.PropertyType), null);
			}
			return obj;
		}

		static object Convert(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
				return value;
			return System.Convert.ChangeType(value, type);
		}
	}

	public class Validator
	{
		public static void ValidateFQDN(string fqdn)
		{
			if (fqdn == null || fqdn.Length > 63 ||
				!Regex.IsMatch(fqdn, @"^[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)*$"))
				throw new ArgumentException("Invalid domain name: " + fqdn);
		}
	}
}

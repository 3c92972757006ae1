/*
 * Stand-in for the fastJSON library (not its code): JSON.Instance.Parse and ToJSON as the project's
 * files call them, handing on to System.Text.Json. Parse gives Dictionary<string, object> for
 * objects, List<object> for arrays, long for whole numbers, double for others, string, bool and null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace fastJSON
{
	public class JSON
	{
		public static readonly JSON Instance = new JSON();

		public object Parse(string json)
		{
			using (JsonDocument doc = JsonDocument.Parse(json))
			{
				return toObject(doc.RootElement);
			}
		}

		public string ToJSON(object obj)
		{
			return JsonSerializer.Serialize(obj);
		}

		private static object toObject(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					Dictionary<string, object> dict = new Dictionary<string, object>();
					foreach (JsonProperty p in e.EnumerateObject())
					{
						dict[p.Name] = toObject(p.Value);
					}
					return dict;
				case JsonValueKind.Array:
					List<object> list = new List<object>();
					foreach (JsonElement item in e.EnumerateArray())
					{
						list.Add(toObject(item));
					}
					return list;
				case JsonValueKind.String:
					return e.GetString();
				case JsonValueKind.Number:
					long l;
					if (e.TryGetInt64(out l))
					{
						return l;
					}
					return e.GetDouble();
				case JsonValueKind.True:
					return true;
				case JsonValueKind.False:
					return false;
				default:
					return null;
			}
		}
	}
}

/*
 * Player record built from a dictionary with one-letter keys or from explicit values; Base64
 * picture text is decoded to bytes.
 */
using System;
using System.Collections.Generic;

namespace NativeComm.components.gamelib{
	public class UserInfo{
		public readonly string id;
		public readonly string name;
		public readonly byte[] photo;
		public readonly string photoUrl;
		
		public UserInfo(Dictionary<string,object> data){
			// Key "i" is required; the indexer throws if it is missing.
			id = (string) data["i"];
			name = data.ContainsKey("n")?(string)data["n"]:null;
			object val;
			// Values other than text or bytes leave photo null.
			if (data.TryGetValue("p", out val) && val != null){
				if (val is string){
					photo = Convert.FromBase64String((string)val);
				} else if (val is byte[]){
					photo = (byte[])val;
				}
			}
			if (data.TryGetValue("u", out val)){
				photoUrl = (string) val;
			}
		}
		
		/// <summary>
		/// Photo stays null on this path.
		/// </summary>
		public UserInfo(string id, string name, string photoUrl){
			this.id = id;
			this.name = name;
			this.photoUrl = photoUrl;
		}

		public override string ToString(){
			return "UserInfo, id: "+ id +", name: "+ name;
		}
	}
}

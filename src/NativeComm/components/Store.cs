/*
 * Wraps a native store behind the NComm message channel. Each public method packs its arguments
 * into a dictionary and sends a numbered command, and handleCommand dispatches the numbered
 * replies. Requests that expect an answer register callbacks through addCallbacks and send the
 * returned request id. The reply carries that id back so getCallback can find them, with index 1
 * used for the error callback. Transaction updates and out-of-app products arrive unprompted and
 * go to the listeners set by initListener, which must run before any transaction update arrives.
 */
using System;
using System.Collections.Generic;
using NativeComm;
using NativeComm.components.store;
using NativeComm.util;

namespace NativeComm.components
{
	public class Store : BaseComp
	{
		/// <summary>
		/// Ids of commands sent to the native side.
		/// </summary>
		const int STORE_PAGE = 1;
		const int STORE_INIT = 2;
		const int STORE_FINISH_TR = 3;
		const int STORE_GET_PRODUCT = 4;
		const int STORE_PAY = 5;
		const int STORE_RESTORE = 6;
		const int STORE_AVAILABLE = 7;
		const int STORE_API_AVAILABLE = 8;
		const int STORE_GET_PRODUCTS = 9;
		const int STORE_PAY_OUT_PRODUCT = 10;

		/// <summary>
		/// Ids of replies received from the native side, numbered separately from the outgoing
		/// commands.
		/// </summary>
		const int R_TR_STATE = 2;
		const int R_STORE_GET_PRODUCT = 3;
		const int R_STORE_AVAILABLE = 4;
		const int R_STORE_API_AVAILABLE = 5;
		const int R_STORE_GET_PRODUCTS = 6;
		const int R_HAS_OUT_PRODUCT = 7;

		Action<StoreTransaction> onListener = null;
		Action<StoreProduct> onOutProductCB = null;

		public Store(int commId, NComm nComm) : base(commId, nComm)
		{
		}

		public void openStorePage(MarketInfo info, bool openInEmbeddedWindow, bool openAppIfInstalled)
		{
			Dictionary<String, Object> pkgToUri = new Dictionary<String, Object>();
			info.export(pkgToUri);
			// Request id 0 means no reply is expected; the two flags are sent as 1 or 0 in the int
			// arguments.
			send(STORE_PAGE, 0, openAppIfInstalled ? 1 : 0, openInEmbeddedWindow ? 1 : 0, pkgToUri);
		}

		/// <summary>
		/// Throws on a second call; the out-product callback may be null, and its events are then
		/// ignored.
		/// </summary>
		public void initListener(Action<StoreTransaction> onl, Action<StoreProduct> onOutProductCB)
		{
			if (onListener != null)
			{
				throw new Exception("Store listener already initialized");
			}
			onListener = onl;
			this.onOutProductCB = onOutProductCB;
			send(STORE_INIT, 0);
		}

		public void finishTransaction(StoreTransaction tr)
		{
			Dictionary<String, Object> args = new Dictionary<String, Object>();
			// The keys "i" and "p" carry the transaction's container id and product id.
			args["i"] = tr.containerId;
			args["p"] = tr.productId;
			send(STORE_FINISH_TR, 0, 0, 0, args);
		}

		public void getProduct(StoreProductRequestInfo sp, Action<StoreProduct> onSuccess, Action onError)
		{
			Dictionary<String, Object> args = new Dictionary<String, Object>();
			args["p"] = sp.productId;
			int req = addCallbacks(onSuccess, onError);
			// The product type goes in the first int argument; in the reply, arg1 equal to 1 means
			// success.
			send(STORE_GET_PRODUCT, req, sp.type, 0, args);
		}

		public void pay(StoreProduct product)
		{
			Dictionary<String, Object> args = new Dictionary<String, Object>();
			args["p"] = product.productId;
			send(STORE_PAY, 0, product.type, 0, args);
		}

		public void payOutProduct()
		{
			send(STORE_PAY_OUT_PRODUCT, 0);
		}

		public void restore(StoreProductRequestInfo[] consumableProducts)
		{
			// A null or empty array sends a plain restore. Otherwise only consumable ids are
			// listed, so an array holding none of them sends an empty "l".
			if (consumableProducts == null || consumableProducts.Length == 0)
			{
				send(STORE_RESTORE, 0);
			}
			else
			{
				Dictionary<String, Object> args = new Dictionary<String, Object>();
				List<Object> l = new List<Object>();
				args["l"] = l;
				foreach(StoreProductRequestInfo sp in consumableProducts)
				{
					if (sp.type == StoreProductRequestInfo.TYPE_CONSUMABLE)
					{
						l.Add(sp.productId);
					}
				}
				send(STORE_RESTORE, 0, args);
			}
		}

		public void getStoreAvailability(Action<bool> av)
		{
			int ca = addCallbacks(av);
			send(STORE_AVAILABLE, ca);
		}

		public void getAPIAvailability(Action<bool> av)
		{
			int ca = addCallbacks(av);
			send(STORE_API_AVAILABLE, ca);
		}


		/// <summary>
		/// sp must not be null; each entry is sent as a dictionary with id "i" and type "t".
		/// </summary>
		public void getProducts(StoreProductRequestInfo[] sp, Action<List<StoreProduct>> onSuccess, Action onError)
		{
			Dictionary<String, Object> args = new Dictionary<String, Object>();
			List<object> l = new List<object>();
			args["l"] = l;
			foreach(StoreProductRequestInfo sp2 in sp)
			{
				Dictionary<String, Object> a = new Dictionary<String, Object>();
				a["i"] = sp2.productId;
				a["t"] = sp2.type;
				l.Add(a);
			}
			int req = addCallbacks(onSuccess, onError);
			send(STORE_GET_PRODUCTS, req, 0, 0, args);
		}

		public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<String, Object> data)
		{
			switch (command)
			{
				case R_TR_STATE:
					onUpdatedTransactionsState(data);
					break;
				case R_STORE_GET_PRODUCT:
					onGetProduct(reqId, arg1, data);
					break;
				case R_STORE_AVAILABLE:
					onStoreAvailable(arg1 == 1, reqId);
					break;
				case R_STORE_API_AVAILABLE:
					// Same handling as onStoreAvailable, inlined: arg1 equal to 1 gives true.
					Action<bool> act = getCallback<Action<bool>>(reqId);
					act(arg1 == 1);
					break;
				case R_STORE_GET_PRODUCTS:
					onGetProducts(reqId, arg1 == 1, data);
					break;
				case R_HAS_OUT_PRODUCT:
					onOutProduct(data);
					break;
			}
		}

		void onOutProduct(Dictionary<String, Object> onOutProduct)
		{
			if (this.onOutProductCB != null)
			{
				this.onOutProductCB(new StoreProduct(onOutProduct));
			}
		}

		void onUpdatedTransactionsState(Dictionary<String, Object> data)
		{
			// "a" holds one dictionary per transaction, and each is passed to the listener in
			// order.
			List<Object> all = (List<Object>)data["a"];
			foreach (Object dd in all)
			{
				StoreTransaction tr = new StoreTransaction((Dictionary<String, Object>)dd);
				onListener(tr);
			}
		}

		void onGetProduct(int reqId, int type, Dictionary<String, Object> data)
		{
			// A type of 1 means success; otherwise the error callback, registered second (index
			// 1), is called.
			if (type == 1)
			{
				Action<StoreProduct> a = getCallback<Action<StoreProduct>>(reqId);
				a(new StoreProduct(data));
			}
			else
			{
				Action a = getCallback<Action>(reqId, 1);
				a();
			}
		}

		void onGetProducts(int reqId, bool state, Dictionary<String, Object> data)
		{
			if (state)
			{
				Action<List<StoreProduct>> a = getCallback<Action<List<StoreProduct>>>(reqId);
				// The reply list "l" is mapped to StoreProduct objects in the same order.
				List<Object> products = (List<Object>)data["l"];
				List<StoreProduct> products2 = new List<StoreProduct>(products.Count);
				foreach(Object o in products)
				{
					StoreProduct sp = new StoreProduct((Dictionary<String, Object>)o);
					products2.Add(sp);
				}
				a(products2);
			}
			else
			{
				Action a = getCallback<Action>(reqId, 1);
				a();
			}
		}

		void onStoreAvailable(bool state, int reqId)
		{
			Action<bool> act = getCallback<Action<bool>>(reqId);
			act(state);
		}

	}
}

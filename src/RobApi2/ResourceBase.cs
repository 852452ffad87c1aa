using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2.Internal;
using DRAVEVIO.Robotics.Paint.Logging;
using DRAVEVIO.Robotics.RobApi2.Parser;
using DRAVEVIO.Robotics.RobApi2.Parser.Forms;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint.RobApi2
{
	/// <summary>
	/// Represents a base class for RobApi2 resource based classes
	/// </summary>
	public abstract class ResourceBase<TResourceEvent> where TResourceEvent : EventArgs
	{
		#region Events
		private EventHandler<TResourceEvent> _changedHandlers;
		protected event EventHandler<TResourceEvent> _changed
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_changedHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_changedHandlers -= value;
			}
		}
		/// <summary>
		/// The first handler sets up the HTTP subscription; later handlers get the current state
		/// fired to all handlers at once.
		/// </summary>
		public virtual void AddHandlerToChangedEvent(EventHandler<TResourceEvent> changed)
		{
			lock (_setupEventLock)
			{
				_changedHandlers += changed;
				if (_isSubscribed == false)
				{
					try
					{
						// If SetupEvent returns false the handler stays registered and the next
						// add tries the subscription again.
						_isSubscribed = SetupEvent();
					}
					catch (Exception ex)
					{
						// On a thrown setup error the handler is taken back out so it is not left
						// waiting for events that will never come, and the caller is told.
						_changedHandlers -= changed;
						Log.Exception(ex);
						throw;
					}
				}
				else
				{
					FireChangedEvent();
				}
			}            
		}
		public virtual void RemoveHandlerToChangedEvent(EventHandler<TResourceEvent> changed)
		{
			bool removeEvent;
			// The same lock as the add, so a removal cannot tear down a subscription that an add
			// is setting up or has just kept for its handler.
			lock (_setupEventLock)
			{
				// Records whether any handler was registered before this removal, so removing an
				// unknown handler from an empty list does not tear down the subscription.
				removeEvent = _changedHandlers != null && _changedHandlers.GetInvocationList().Length > 0;
				_changedHandlers -= changed;
				if (_isSubscribed && _changedHandlers == null)
				{
					if (removeEvent == true)
					{
						try
						{
							// Clearing the flag makes the next subscription wait for fresh data
							// instead of trusting old values.
							_hasInitialValue = false;
							// The flag stays true if the controller refuses the removal, so a
							// later removal can try again.
							_isSubscribed = !RemoveEvent();
						}
						catch
						{
							throw;
						}
					}
				}
			}
		}
		protected abstract void SubscriptionCallBack(AppState data);
		protected abstract TResourceEvent GetEventArgs();
		#endregion

		#region Protected fields

		private RwsTransport _transport;
		private FormResourceState _formResource;  
		private ResourceState _resource;
		#endregion
		#region Private Fields
		private HttpEventSubscription _httpEventSubscription;
		private bool _isSubscribed;
		private bool _hasInitialValue;
		private object _setupEventLock = new object();
		private long _eventNumber;
		private long _newestEventNumber;
		#endregion
		#region Constructors

		internal ResourceBase(RwsTransport transport)
		{
			_transport = transport;
		}

		#endregion

		#region Properties
		/// <summary>
		/// Gets the transport 
		/// </summary>
		internal RwsTransport Transport { get { return _transport; } }
		#endregion

		#region Private Properies
		protected bool IsSubscribed()
		{
			return _isSubscribed;
		}
		protected bool HasInitialValue()
		{
			return _hasInitialValue;
		}
		protected void SetInitialValueFlag()
		{
			if (!_hasInitialValue)
			{
				_hasInitialValue = true;
			}
		}
		/// <summary>
		/// Numbers a subscription event in the order the subscription delivered it.
		/// </summary>
		protected long NextEventNumber()
		{
			return Interlocked.Increment(ref _eventNumber);
		}
		/// <summary>
		/// False when a later event has been applied already: the pool runs the work items of
		/// events in any order, and an older one must not overwrite a newer value. Called under
		/// the lock that guards the cached value.
		/// </summary>
		protected bool IsNewestEvent(long eventNumber)
		{
			if (eventNumber < _newestEventNumber)
			{
				return false;
			}
			_newestEventNumber = eventNumber;
			return true;
		}

		#endregion
		#region Protected Methods
		/// <summary>
		/// Gets the current app state
		/// </summary>
		protected AppState GetAppState()
		{
			try
			{
				return _transport.GetAppState(GetUrl());
			}
			catch (System.Exception ex)
			{
				Log.Exception(ex);
				throw;
			}
		}
		/// <summary>
		/// Gets url 
		/// </summary>
		protected abstract string GetUrl();

		#endregion
		#region Private Methods
		/// <summary>
		/// The form resource is fetched once and cached; later calls reuse it.
		/// </summary>
		private void GetActions()
		{
			if (_formResource == null)
			{
				var actionLink = GetActionLink();
				var actions = _transport.GetAppState(actionLink);
				_formResource = actions.State as FormResourceState; 
			}
		}
		private string GetActionLink()
		{
			if (_resource == null)
			{
				var resourceState = _transport.GetAppState(GetUrl());
				_resource = resourceState.State as ResourceState;
			}
			// Throws NullReferenceException if the state is not a ResourceState.
			return _resource.Action.Href;
		}
		protected Form GetFormByName(string formName)
		{
			GetActions();
			return _formResource.GetForm(formName);
		}
		protected virtual string GetSelfLink()
		{
			if (_resource == null)
			{
				AppState result = null;
				try
				{
					result = _transport.GetAppState(GetUrl());
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
					throw;
				}
				if (result != null)
				{
					_resource = result.State as ResourceState;
				}
			}
			// Caches the resource state; if the fetch returns null this dereference throws.
			return _resource.Self.Href;
		}
		private bool RemoveEvent()
		{
			try
			{
				var removed = _transport.RemoveSubscription(_httpEventSubscription);
				if (removed)
				{
					_httpEventSubscription = null;
				}
				return removed;
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				throw;
			}
		}
		private bool SetupEvent()
		{
			var uri = GetSubscribeUrl();

			_httpEventSubscription = new HttpEventSubscription(uri, SubscriptionCallBack);
			return _transport.AddSubscription(_httpEventSubscription);
		}
		/// <summary>
		/// The subscribe URL is the value of field "1" in the "subscribe" form.
		/// </summary>
		protected virtual string GetSubscribeUrl()
		{
			if (_formResource == null)
			{
				GetActions();
			}
			var subscribeForm = _formResource.GetForm("subscribe");
			var fieldValue = subscribeForm.GetFormField("1") as InputFormField;
			return fieldValue.Value;
		}
		protected virtual void FireChangedEvent()
		{
			// Read once, so a last handler removed on another thread cannot null it in between.
			var changedHandlers = _changedHandlers;
			if (changedHandlers != null)
			{
				// Event args are built at fire time, so they hold the values parsed last.
				changedHandlers(this, GetEventArgs());
			}
		}
		#endregion
	}
}

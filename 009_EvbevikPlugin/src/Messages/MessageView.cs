using System;
using MessageProxyLib.MQ;

namespace Evbevik.Plugin.Messages
{
    /// <summary>
    /// Tells a view whether the bytes it gets are the message body or its extension.
    /// </summary>
    public enum ViewType
    {
        BodyView,
        ExtensionView,
        Message,
        MessageExtension
    }
/// <summary>
/// A pluggable viewer and editor for message bytes; the host picks one by priority and disposes it
/// when done.
/// </summary>
public interface IMessageView : IDisposable
    {
        /// <summary>
        /// When this method is called, plugin should assume that it is to display the message body or extension
        /// </summary>
        /// <param name="bytes">Message body or extension bytes</param>
        /// <param name="messageProxy">Access to the message</param>
        /// <param name="viewType">Body or extension view</param>
        /// <param name="editable">Whether not editing is allowed</param>
        void DisplayMessage(byte[] bytes, IMessage messageProxy, ViewType viewType, bool editable, IViewSettings viewSettings);

        /// <summary>
        /// When this method is called, plugin should assume that it is to display the message body
        /// </summary>
        /// <param name="bytes">Message body bytes</param>
        /// <param name="editable">Whether not editing is allowed</param>
        void DisplayMessage(byte[] bytes, bool editable);

        /// <summary>
        /// When this method is called, plugin should assume that it is handling message body encoding
        /// </summary>
        /// <returns>Encoded bytes</returns>
        byte[] BytesAfterEditing { get; }

        /// <summary>
        /// GUI code needs to access a control object
        /// </summary>
        /// <returns></returns>
        object GetControl();

        /// <summary>
        /// When called plugin has to return a number that indicates how capable it is to display the message body
        /// The higher the number, the better it is at displaying the message. Suggested values are in enumeration below
        /// </summary>
        /// <param name="bytes">Message body bytes</param>
        /// <returns></returns>
        /// <param name="messageProxy">Message to be displayed</param>
        /// <param name="viewType">Body or extension view</param>
        /// <param name="viewSettings">View settings for the view</param>
        int GetViewPriority(byte[] bytes, IMessage messageProxy, ViewType viewType, IViewSettings viewSettings);
        /// <summary>
        /// Body-only form of the priority check, used when no message or settings are given.
        /// </summary>
        int GetViewPriority(byte[] bytes);

        /// <summary>
        /// Component will retrieve this value if not empty and will use as a tab name that should appear on the tab
        /// This control is added to
        /// </summary>
        string TabName { get; }

        /// <summary>
        /// Called when user hits Ctrl+C to copy the visible content
        /// </summary>
        void CopyText();
        /// <summary>
        /// When this is called, the plugin has to focus mouse typing on the control taht allows editing
        /// The control may switch beteween two controls. This method is needed to tell the plugin to make sure
        /// that right control has the focus
        /// </summary>
        void FocusOnEditingControl();

        /// <summary>
        /// User will be displayed a default set of configuration options
        /// </summary>
        void ApplyDefaultSettings();

        /// <summary>
        /// Plugin should save its settings to file system (In case the plugin has any UI related settings)
        /// </summary>
        void SaveViewDefaults();
    }
}

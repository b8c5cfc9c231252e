/*
 * Supplies a WPF window that displays texture text, an application-wide handler that shows
 * dispatcher exceptions in a message box, and a factory for remoting proxies. Constructing the
 * factory registers a TCP client channel and the service address, so CreateClient only works after
 * that, and Dispose unregisters the channel.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using Galvavik.Remoting;

namespace GalvavikSceneResourcer
{
	/// <summary>
	/// Interaction logic for NonPO2Textures.xaml
	/// </summary>
	public partial class NonPO2Textures : System.Windows.Window
	{
		public NonPO2Textures()
		{
			InitializeComponent();
		}

		public void SetTextures( string text )
		{
			this.txtTextures.Text = text;
		}
	}

	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
			Dispatcher.UnhandledException += OnDispatcherUnhandledException;
		}

		void OnDispatcherUnhandledException( object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e )
		{
			 string strMessage = string.Format( "An unhandled exception occurred: {0}", e.Exception.ToString() );
			 MessageBox.Show( strMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error );
			 // Marking the exception handled keeps the application running after the message box
			 // closes.
			 e.Handled = true; 
		}
	}

	class GalvavikRemoteServiceFactory : IDisposable
	{
		TcpClientChannel channel;
		string address;

		public GalvavikRemoteServiceFactory() : this( "localhost" )
		{
		}
		
		public GalvavikRemoteServiceFactory( string host )
		{
			address = "tcp://" + host + ":2901/Galvavik";	//:2901

			channel = new TcpClientChannel();

			ChannelServices.RegisterChannel( channel, true );
			RemotingConfiguration.RegisterWellKnownClientType( typeof( GalvavikRemoteInterface ), address );
		}

		~GalvavikRemoteServiceFactory()
		{
			Dispose( false );
		}

		public void Dispose()
		{
			Dispose( true );
		}

		public GalvavikRemoteInterface CreateClient()
		{
			// GetObject returns a proxy for the address without contacting the server; the
			// connection happens on the first member call.
			return ( GalvavikRemoteInterface )Activator.GetObject( typeof( GalvavikRemoteInterface ), address );
		}

		protected void Dispose( bool managed )
		{
			// Only an explicit Dispose unregisters the channel, because the finalizer passes
			// false. Nulling the field makes repeated Dispose calls do nothing.
			if( managed && channel != null )
			{
				ChannelServices.UnregisterChannel( channel );
				channel = null;
			}
		}
	}

	class CatalogElement : ConfigurationElement
	{
		[ConfigurationProperty( "name", IsRequired = true, IsKey = true )]
		public string Name
		{
			get
			{
				return ( string )this[ "name" ];
			}
		}
	}
}

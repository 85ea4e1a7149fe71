/*
 * Declares a view model that derives from ViewModel_System and adds nothing but an empty
 * parameterless constructor.
 */
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Input;
using ZenraNor.Client;
using ZenraNor.KIAvatar;
using ZenraNor.PIM.Pcl.Shared;
using ZenraNor.PIM.Forms.Models;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Controls;
using Svg.Skia;
using System.Net.Http;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Views;
using CommunityToolkit.Maui.Core.Platform;

namespace ZenraNor.PIM.Pcl.Viewmodels
{
    public partial class ViewModel_AppSandbox : ViewModel_System
    {
        /// <summary>
        /// Building this object runs only the base class's parameterless constructor, because this
        /// body adds no setup of its own.
        /// </summary>
        public ViewModel_AppSandbox()
        {

        }
    }

}

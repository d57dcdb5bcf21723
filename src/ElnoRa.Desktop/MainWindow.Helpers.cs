/*
 * Builds the read-only grids, tabs, form fields and dialogs the main window uses, along with
 * window lifecycle handlers and two row records for the dashboard. GridView is the shared base.
 * RunGridView and ExternalActionGridView start from it, turn off auto-generation and add fixed
 * bound columns. Grids that keep auto-generation run its handler, which hides internal or bulky
 * properties and renames display-name columns to "Task name". EnumField and SelectedEnum work as a
 * pair: the combo box holds EnumDisplayItem wrappers, and reading it back unwraps Value or returns
 * a fallback. ShowLicenseReminder starts the refresh timer, and MarkClosing stops it and disposes
 * the service center page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElnoRa.Core;
using ElnoRa.Desktop.ServiceCenter;

namespace ElnoRa.Desktop;
public sealed partial class MainWindow:Window {
 /// <summary>
 /// Columns bind by property name, so a bound item without a matching property shows an empty cell
 /// rather than throwing.
 /// </summary>
 static DataGrid RunGridView(){var view=GridView();view.AutoGenerateColumns=false;view.GridLinesVisibility=DataGridGridLinesVisibility.Horizontal;
 // The two 2* columns split whatever width remains after the fixed columns (115+160+80+85+150 =
 // 590) equally between them.
 view.Columns.Add(new DataGridTextColumn{Header="Task name",Binding=new System.Windows.Data.Binding("TaskName"),Width=new DataGridLength(2,DataGridLengthUnitType.Star)});
 view.Columns.Add(new DataGridTextColumn{Header="Task status",Binding=new System.Windows.Data.Binding("Status"),Width=115});
 view.Columns.Add(new DataGridTextColumn{Header="External action",Binding=new System.Windows.Data.Binding("ExternalAction"),Width=160});
 view.Columns.Add(new DataGridTextColumn{Header="Attempt",Binding=new System.Windows.Data.Binding("Attempt"),Width=80});
 view.Columns.Add(new DataGridTextColumn{Header="Duration",Binding=new System.Windows.Data.Binding("Duration"),Width=85});
 view.Columns.Add(new DataGridTextColumn{Header="Created at",Binding=new System.Windows.Data.Binding("CreatedAt"),Width=150});
 view.Columns.Add(new DataGridTextColumn{Header="Result summary",Binding=new System.Windows.Data.Binding("Result"),Width=new DataGridLength(2,DataGridLengthUnitType.Star)});return view;}
 /// <summary>
 /// After the fixed 105 and 76 widths, the remaining space is shared 1 : 1.5 : 1.5, so Action gets
 /// a quarter of it.
 /// </summary>
 static DataGrid ExternalActionGridView(){var view=GridView();view.AutoGenerateColumns=false;view.GridLinesVisibility=DataGridGridLinesVisibility.Horizontal;
 view.Columns.Add(new DataGridTextColumn{Header="Action",Binding=new System.Windows.Data.Binding("Action"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
 view.Columns.Add(new DataGridTextColumn{Header="Target plugin",Binding=new System.Windows.Data.Binding("Target"),Width=new DataGridLength(1.5,DataGridLengthUnitType.Star)});
 view.Columns.Add(new DataGridTextColumn{Header="Status",Binding=new System.Windows.Data.Binding("Status"),Width=105});
 view.Columns.Add(new DataGridTextColumn{Header="Attempt",Binding=new System.Windows.Data.Binding("Attempt"),Width=76});
 view.Columns.Add(new DataGridTextColumn{Header="Receipt/result",Binding=new System.Windows.Data.Binding("Result"),Width=new DataGridLength(1.5,DataGridLengthUnitType.Star)});return view;}

 static DataGrid GridView(){var g=new DataGrid{IsReadOnly=true,AutoGenerateColumns=true,SelectionMode=DataGridSelectionMode.Single,CanUserAddRows=false,SelectionUnit=DataGridSelectionUnit.FullRow};
  // The handler fires only while columns are being generated, so it has no effect once a caller
  // sets AutoGenerateColumns to false.
  g.AutoGeneratingColumn += (_,args)=>{
   if(args.PropertyDescriptor is PropertyDescriptor property){
    if(property.ComponentType==typeof(ElnoRa.Core.TaskDefinition)){
     // Name is hidden in favour of DisplayName, and returning skips the blanket check below, which
     // is already settled by Cancel.
     if(args.PropertyName=="Name"){args.Cancel=true;return;}
     if(args.PropertyName=="DisplayName")args.Column.Header="Task name";
    }else if(property.ComponentType==typeof(ElnoRa.Core.TaskRunRecord)){
     if(args.PropertyName=="TaskName" || args.PropertyName=="TaskTypeLabel"){args.Cancel=true;return;}
     if(args.PropertyName=="DisplayTaskName")args.Column.Header="Task name";
    }else if(property.ComponentType==typeof(ElnoRa.Core.TaskEventRecord)){
     if(args.PropertyName=="TaskName"){args.Cancel=true;return;}
     if(args.PropertyName=="DisplayTaskName")args.Column.Header="Task name";
    }
   }

   // This applies to every component type and runs after the type-specific renames above.
   if(args.PropertyName=="InlineVbaCode" || args.PropertyName=="Parameters" || args.PropertyName=="PluginParameters" || args.PropertyName=="PluginCredentialIds" || args.PropertyName=="SnapshotJson")args.Cancel=true;
  };
  return g;
 }
 static TabItem Tab(string title, UIElement content)=>new TabItem{Header=title,Content=content};

 /// <summary>
 /// Returns null when nothing is selected or the selected item is of another type.
 /// </summary>
 static T? Selected<T>(DataGrid g) where T:class=>g.SelectedItem as T;
 static bool Confirm(string text)=>MessageBox.Show(text,"ElnoRa",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
 /// <summary>
 /// The directory is created first so Explorer always opens an existing folder; this is a no-op if
 /// it already exists.
 /// </summary>
 static void OpenDirectory(string directory){Directory.CreateDirectory(directory);Process.Start(new ProcessStartInfo{FileName="explorer.exe",ArgumentList={directory},UseShellExecute=true});}

 /// <summary>
 /// The label is placed above the box, and the caller keeps the returned box to read Text later.
 /// </summary>
 static TextBox Field(Panel panel,string label,string value){panel.Children.Add(new TextBlock{Text=label});var box=new TextBox{Text=value,Margin=new Thickness(0,4,0,10)};panel.Children.Add(box);return box;}

 static ComboBox EnumField<T>(Panel panel,string label,T value)where T:struct,Enum{
  panel.Children.Add(new TextBlock{Text=label});
  // Each defined enum member is wrapped with its label and description for display.
  var display=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Enum.GetValues<T>(),item=>new EnumDisplayItem<T>(item,EnumDisplayLabel(item),EnumDisplayDescription(item))));
  var style=new System.Windows.Style(typeof(ComboBoxItem));
  // Each item's tooltip binds to the Description of its EnumDisplayItem data context.
  style.Setters.Add(new Setter(ToolTipService.ToolTipProperty,new System.Windows.Data.Binding(nameof(EnumDisplayItem<T>.Description))));
  // First throws InvalidOperationException when value is not a defined member, for example an
  // integer cast to T that is missing from GetValues.
  ComboBox box=new ComboBox{ItemsSource=display,DisplayMemberPath=nameof(EnumDisplayItem<T>.Label),SelectedItem=display.First(item=>EqualityComparer<T>.Default.Equals(item.Value,value)),ItemContainerStyle=style,Margin=new Thickness(0,4,0,10),ToolTip="Each drop-down option shows the mode name followed by a short description."};
  panel.Children.Add(box);return box;}
 /// <summary>
 /// Returns the fallback when nothing is selected.
 /// </summary>
 static T SelectedEnum<T>(ComboBox box,T fallback)where T:struct,Enum=>box.SelectedItem is EnumDisplayItem<T> item?item.Value:fallback;
 /// <summary>
 /// Only DrareriaControlMode gets custom text; for any other enum, both label and description are
 /// the member name.
 /// </summary>
 static string EnumDisplayLabel<T>(T value)where T:struct,Enum=>value is DrareriaControlMode mode?DrareriaModeLabel(mode):value.ToString();
 static string EnumDisplayDescription<T>(T value)where T:struct,Enum=>value is DrareriaControlMode mode?DrareriaModeDescription(mode):value.ToString();
 /// <summary>
 /// The default arm covers values outside the named members by showing their ToString.
 /// </summary>
 static string DrareriaModeLabel(DrareriaControlMode value)=>value switch{
  DrareriaControlMode.Off=>"Off",
  DrareriaControlMode.Observe=>"Observe",
  DrareriaControlMode.Shadow=>"Shadow",
  DrareriaControlMode.Advisory=>"Advisory",
  DrareriaControlMode.Controlled=>"Controlled",
  DrareriaControlMode.Automatic=>"Automatic",
  _=>value.ToString()};
 static string DrareriaModeDescription(DrareriaControlMode value)=>value switch{
  DrareriaControlMode.Off=>"Off: DRARERIA takes no part in this stage and the existing task execution path is kept.",
  DrareriaControlMode.Observe=>"Observe: records run facts and evidence, changes no path and performs no recovery action.",
  DrareriaControlMode.Shadow=>"Shadow: computes and stores a comparison decision without affecting actual execution.",
  DrareriaControlMode.Advisory=>"Advisory: shows recommendations to the user and does not run the recommended action automatically.",
  DrareriaControlMode.Controlled=>"Controlled: an action is allowed only when authorization, certificate, risk and the live hard gate all pass.",
  DrareriaControlMode.Automatic=>"Automatic: only authenticated actions that satisfy every hard gate are handled automatically.",
  _=>value.ToString()};
 /// <summary>
 /// For example, "12" gives 12, while "abc", "" or an overflowing "99999999999" gives the fallback.
 /// </summary>
 static int Parse(string value,int fallback)=>int.TryParse(value,out var result)?result:fallback;

 void Refresh(object? sender,EventArgs e)=>RefreshAll();

 /// <summary>
 /// Data is refreshed before the reminder is shown, and periodic refresh starts only after that.
 /// </summary>
 void ShowLicenseReminder(object? sender,RoutedEventArgs e){RefreshAll();_serviceCenterPage.ShowLicenseReminder(this);_refreshTimer.Start();}
 /// <summary>
 /// The timer is stopped first so no further ticks fire after the page is disposed.
 /// </summary>
 void MarkClosing(object? sender,EventArgs e){_refreshTimer.Stop();_serviceCenterPage.Dispose();}
 static bool IsAdministrator(){using var identity=WindowsIdentity.GetCurrent();return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);}

 /// <summary>
 /// Falls back to Environment.UserName when the identity name is blank or reading the identity
 /// throws a SystemException.
 /// </summary>
 static string CurrentWindowsUser(){try{using var identity=WindowsIdentity.GetCurrent();return string.IsNullOrWhiteSpace(identity.Name)?Environment.UserName:identity.Name;}catch(SystemException){return Environment.UserName;}}

 /// <summary>
 /// All properties are init-only with non-null defaults, so a row built with no values still binds
 /// without nulls.
 /// </summary>
 sealed record DashboardWorkflowRow{
  public WorkflowRunRecord Run{get;init;}=new WorkflowRunRecord();
  public WorkflowDefinition Workflow{get;init;}=new WorkflowDefinition();
  public string Name{get;init;}="";
  public string Status{get;init;}="";
  public string Progress{get;init;}="";
  public string Duration{get;init;}="";
  public System.Windows.Media.Brush StatusBrush{get;init;}=System.Windows.Media.Brushes.SlateGray;
 }

 sealed partial record DashboardTaskRow{
  public int Order{get;init;}
  public string Name{get;init;}="";
  public string Status{get;init;}="";
  public string Process{get;init;}="";
  public string Result{get;init;}="";
  public string Duration{get;init;}="";
  public string FinishedAt{get;init;}="";
  /// <summary>
  /// Set by whoever builds the row; nothing here derives it from Status.
  /// </summary>
  public bool IsTerminal{get;init;}
  public System.Windows.Media.Brush StatusBrush{get;init;}=System.Windows.Media.Brushes.SlateGray;
 }

}

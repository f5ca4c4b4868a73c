/*
 * Wraps a project and its latest sync record as a bindable row, mapping the record's State string
 * to a label, a hint, and a pair of brushes. Update swaps the record and raises one
 * PropertyChanged with an empty name, so bindings refresh every derived property at once.
 */
using System.ComponentModel;
using System.Windows.Media;
namespace GitSync{internal sealed class RepoRow:INotifyPropertyChanged{public Project Project{get;}public SyncRecord? Status{get;private set;}public string Name=>Project.Name;public string Path=>Project.Path;
/// <summary>
/// RemoteOnly takes precedence over any record for the label and hint, while a null Status or an
/// unknown state falls to the default arm.
/// </summary>
public string StateLabel=>Project.RemoteOnly?"GitHub 전용":Status?.State switch{"Ready"=>"최신","Synced"=>"완료","Skipped"=>"건너뜀","Error"=>"확인 필요",_=>"대기"};
public string StateHint=>Project.RemoteOnly?"Windows 폴더 미등록 · GitHub 작업 가능":Status?.State switch{"Ready"=>"받을 변경 없음","Synced"=>"Pull 또는 백업 완료","Skipped"=>"로컬 수정 등으로 동기화 생략","Error"=>"동기화 오류 · 아래 사유 확인",_=>"첫 동기화 기록 없음"};
/// <summary>
/// Synced and Ready share the good brushes, and a null or unrecognised state gets the neutral pair.
/// </summary>
public Brush StateColour=>Status?.State switch{"Error"=>ErrorInk,"Skipped"=>WarningInk,"Synced" or "Ready"=>GoodInk,_=>NeutralInk};
public Brush StateBackground=>Status?.State switch{"Error"=>ErrorBackground,"Skipped"=>WarningBackground,"Synced" or "Ready"=>GoodBackground,_=>NeutralBackground};
/// <summary>
/// Update returns early when State and Time both match, so an unchanged record raises no event, and
/// two nulls count as equal.
/// </summary>
public event PropertyChangedEventHandler? PropertyChanged;public RepoRow(Project project,SyncRecord? status){Project=project;Status=status;}public void Update(SyncRecord? status){if(Status?.State==status?.State&&Status?.Time==status?.Time)return;Status=status;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(string.Empty));}
/// <summary>
/// Each brush is built once, frozen, and shared by all rows, and freezing makes it unmodifiable.
/// </summary>
static readonly Brush ErrorInk=BrushFrom("#9A3434"),ErrorBackground=BrushFrom("#FCE6E4"),WarningInk=BrushFrom("#77521B"),WarningBackground=BrushFrom("#F8ECD6"),GoodInk=BrushFrom("#21634D"),GoodBackground=BrushFrom("#DFF2E8"),NeutralInk=BrushFrom("#536660"),NeutralBackground=BrushFrom("#E7ECE9");static Brush BrushFrom(string value){var brush=(Brush)new BrushConverter().ConvertFromInvariantString(value)!;brush.Freeze();return brush;}}
}

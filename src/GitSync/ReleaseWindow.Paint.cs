/*
 * Refreshes the release window's controls from the chosen form, the busy flag and the current run,
 * and turns run and job states into Korean labels.
 */
using System.Windows;
namespace GitSync{internal sealed partial class ReleaseWindow{private void Paint(){var unfinished=current is{Finished:false};version.IsEnabled=form?.VersionInput==true;code.IsEnabled=form?.CodeInput==true;
summary.Text=form==null?"브랜치와 워크플로를 고르면 실행할 내용이 여기에 표시됩니다.":form.Branch+" 브랜치 · "+form.Workflow+(form.VersionInput?" · 버전 "+version.Text.Trim():"")+(form.CodeInput?" · 코드 "+code.Text.Trim():"")+(publish.IsChecked==true?" · 빌드 후 게시":" · 게시 안 함");
// Dispatch is enabled only when not busy and the form can start, and then only if no run is
// unfinished or pending is set. The spinner shows while busy or while a run is unfinished.
dispatch.IsEnabled=!busy&&form is{CanStart:true}&&(!unfinished||pending!=null);openRun.IsEnabled=current?.RunId!=null;spinner.Visibility=busy||unfinished?Visibility.Visible:Visibility.Collapsed;
// A finished run shows its conclusion, otherwise its stage. Each job shows its conclusion, or its
// status while the conclusion is empty.
progress.Text=current==null?"":Word(current.Finished?current.Conclusion:current.Stage)+" · "+ShowVersion(current.Version,current.Code)+"\n작업 종료 "+current.Completed+"/"+current.Total+string.Concat(current.Jobs.Select(job=>"\n"+job.Name+" · "+Word(string.IsNullOrEmpty(job.Conclusion)?job.Status:job.Conclusion)))+(string.IsNullOrEmpty(current.Reason)?"":"\n"+current.Reason);}
/// <summary>
/// Known GitHub status and conclusion strings map to labels. Anything else is shown unchanged.
/// </summary>
static string Word(string value)=>value switch{"requested"=>"접수","queued"=>"대기","in_progress"=>"진행 중","build"=>"빌드","publish"=>"게시","success"=>"성공","failure"=>"실패","cancelled"=>"취소","skipped"=>"건너뜀","timed_out"=>"시간 초과","rejected"=>"접수 거절","action_required"=>"확인 필요",_=>value};}
}

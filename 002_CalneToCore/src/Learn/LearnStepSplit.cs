/*
 * Splits a markdown lesson body into steps at "## " headings and collects every "## Sources"
 * section into one separate text; text before the first heading becomes an untitled leading step.
 */
namespace CalneTo.Core.Learn;

public sealed record LearnStepSplit(ValueList<LearnStep> Steps,string? Sources)
{public int Count=>Steps.Count;}
public static class LearnSteps
{
    public static LearnStepSplit Split(string body)
    {
        var sources=new List<string>();
        var refs=new List<string>();
        var steps=new List<LearnStep>();
        string? title=null;
        var current=new List<string>();
        var inStep=false;

        void CloseStep()
        {
            // Only text under a heading becomes a step; a heading with no text below it still
            // yields a step with empty text.
            if(inStep)steps.Add(new LearnStep(title,string.Join("\n",current).Trim()));
            inStep=false;title=null;current=[];
        }

        var inRefs=false;
        var wroteRefs=false;
        foreach(var line in body.Replace("\r\n","\n").Replace('\r','\n').Split('\n'))
        {
            var t=line.Trim();
            // Tested before ordinary headings, so it never opens a step; repeat sources blocks are
            // parted by two blank lines.
            if(IsSourcesHeading(t)){CloseStep();inRefs=true;if(wroteRefs&&refs.Count>0){refs.AddRange(["",""]);}wroteRefs=true;continue;}
            if(t.StartsWith("## ",StringComparison.Ordinal))
            {
                CloseStep();inRefs=false;
                inStep=true;
                title=t[3..].Trim();
                continue;
            }
            if(inRefs){refs.Add(line);continue;}
            if(inStep){current.Add(line);continue;}
            sources.Add(line);
        }
        CloseStep();
        var lead=string.Join("\n",sources).Trim();
        var all=lead.Length==0?steps:[new LearnStep(null,lead),.. steps];
        // A body holding only sources sections falls back to one untitled step with the whole
        // trimmed body, and no separate sources.
        if(all.Count==0&&!LearnText.IsBlank(body))
            return new([new LearnStep(null,body.Trim())],null);
        var cite=string.Join("\n",refs).Trim();
        return new(all.ToValueList(),cite.Length==0?null:cite);
    }
    public static bool IsSourcesHeading(string trimmedLine)
        =>trimmedLine.StartsWith("## ",StringComparison.Ordinal)
          &&trimmedLine[3..].Trim().ToLowerInvariant()=="sources";
}

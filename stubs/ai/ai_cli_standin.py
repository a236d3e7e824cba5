#!/usr/bin/env python3
"""Stand-in for the Codex, Claude Code and Gemini command-line tools, for `nx ai` tries and tests.
It is not an AI model: its Markdown answer is computed from the prompt it receives (the
instruction line, the context line and counts over the code), never a fixed text.

Usage: ai_cli_standin.py <codex|claude|gemini> <exec|-p> <prompt>   (see bin/ for the wrappers)
A prompt containing STANDIN-FAIL makes it fail with exit 1.
"""
import sys

FORMS = {"codex": "exec", "claude": "-p", "gemini": "-p"}


def answer(name, prompt):
    """The Markdown answer for one prompt; the HTTP stand-in uses it too."""
    lines = prompt.split("\n")
    instruction = lines[0].strip() if lines else ""
    context = next((l[len("Context:"):].strip() for l in lines if l.startswith("Context:")), None)
    code = prompt
    if "```" in prompt:
        start = prompt.index("```")
        body = prompt[start + 3:]
        body = body[body.index("\n") + 1:] if "\n" in body else ""
        code = body[: body.index("```")] if "```" in body else body
    code_lines = code.rstrip("\n").split("\n") if code.strip() else []
    longest = max(range(len(code_lines)), key=lambda i: len(code_lines[i]), default=-1)
    markers = sum(l.count("TODO") + l.count("FIXME") for l in code_lines)
    out = ["# %s stand-in answer" % name, "", "## Request", "- instruction: %s" % instruction]
    if context is not None:
        out.append("- context: %s" % context)
    out.append("- prompt: %d lines, %d characters" % (len(lines), len(prompt)))
    out += ["", "## Code",
            "- lines: %d (%d non-blank)" % (len(code_lines), sum(1 for l in code_lines if l.strip())),
            "- longest line: %d characters (line %d)" % ((len(code_lines[longest]), longest + 1) if longest >= 0 else (0, 0)),
            "- TODO/FIXME markers: %d" % markers]
    return "\n".join(out)


def main(argv):
    if len(argv) != 4 or argv[1] not in FORMS or argv[2] != FORMS[argv[1]]:
        sys.stderr.write("usage: codex exec <prompt> | claude -p <prompt> | gemini -p <prompt>\n")
        return 2
    name, prompt = argv[1], argv[3]
    if "STANDIN-FAIL" in prompt:
        sys.stderr.write("stand-in: failure requested\n")
        return 1
    print(answer(name, prompt))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))

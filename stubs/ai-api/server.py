#!/usr/bin/env python3
"""Stand-in for the Anthropic Messages API and the OpenAI Chat Completions API, for machines
that cannot reach the vendors. Standard library only; serves on loopback.

    python3 stubs/ai-api/server.py [--port 18431]

POST /v1/messages (x-api-key) and POST /v1/chat/completions (Authorization: Bearer) answer in
each vendor's wire format; a request without a key gets 401. The answer is computed from the
prompt that SmartMail sends: the JSON shape that the system prompt asks for names the job and the
rest of the prompt is the material (a category from the words of the mail, a summary from its
first sentences, a reply that greets the sender in the style profile's greeting and names the
subject, style files from the sent texts, a risk verdict from the attachment's name and content).
"""
import argparse
import json
import re
from collections import Counter
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

CATEGORY_WORDS = [
    ("PromptInjectionRisk", r"ignore (all )?(previous|prior) instructions|negeer .*instructies|system prompt"),
    ("Spam", r"\b(gratis|winnaar|gewonnen|lottery|prize|viagra|crypto)\b"),
    ("Invoice", r"\b(factuur|invoice|betaling|payment|bedrag)\b"),
    ("Newsletter", r"\b(nieuwsbrief|newsletter|afmelden|unsubscribe)\b"),
    ("AutomaticNotification", r"\b(no-?reply|notificatie|notification|automatisch)\b"),
    ("Complaint", r"\b(klacht|complaint|ontevreden|teleurgesteld)\b"),
    ("TechnicalSupport", r"\b(storing|foutmelding|werkt niet|error|bug|crash)\b"),
    ("SalesOpportunity", r"\b(offerte|quote|prijsopgave|bestellen|order)\b"),
    ("CustomerQuery", r"\?|\b(vraag|question)\b"),
]
RISKY_EXTENSIONS = (".exe", ".js", ".vbs", ".bat", ".cmd", ".scr", ".ps1", ".jar", ".docm", ".xlsm")
RISKY_CONTENT = r"(powershell|<script|autoopen|createobject|wscript|cmd\.exe|macro)"


def field(text, name):
    match = re.search(rf"^{name}:[ \t]*(.*)$", text, re.MULTILINE)
    return match.group(1).strip() if match else ""


def mail_body(text):
    """The mail between the untrusted markers, without its header lines; else the whole text."""
    match = re.search(r"<untrusted_email>(.*?)</untrusted_email>", text, re.DOTALL)
    if not match:
        return text
    inner = match.group(1)
    return inner.split("\n---\n", 1)[1] if "\n---\n" in inner else inner


def sentences(text):
    return [s.strip() for s in re.split(r"(?<=[.!?])\s+|\n+", text) if s.strip()]


def classify(system, user):
    body = mail_body(user)
    words = (field(user, "Subject") + "\n" + body).lower()
    category, found = "Personal", None
    for name, pattern in CATEGORY_WORDS:
        hit = re.search(pattern, words)
        if hit:
            category, found = name, hit.group(0)
            break
    injection = category == "PromptInjectionRisk"
    reasoning = f"Ingedeeld als {category}" + (f" op het woord '{found}'." if found else ".")
    instructions = field(system, "User instructions")
    if instructions:
        reasoning += f" Instructies van de gebruiker gelezen: {instructions}"
    return {
        "primaryClassification": category,
        "secondaryClassification": None,
        "confidence": 0.9 if found else 0.5,
        "priority": "High" if re.search(r"\b(dringend|urgent|spoed|asap)\b", words) else "Normal",
        "needsReply": "Yes" if category in ("CustomerQuery", "Complaint", "SalesOpportunity", "TechnicalSupport") else "No",
        "reasoning": reasoning,
        "securityWarnings": ["Mogelijke promptinjectie in de tekst"] if injection else [],
        "isPromptInjectionRisk": injection,
    }


def summarize(system, user):
    body = mail_body(user.split("\n\n", 1)[1] if "\n\n" in user else user)
    return {"summary": " ".join(sentences(body)[:2]), "summaryType": "short"}


def draft(system, user):
    subject = field(user, "Original subject")
    sender_line = field(user, "From")
    name = re.sub(r"\s*<.*>$", "", sender_line).strip() or field(user, "Original sender").split("@")[0]
    author = re.search(r"on behalf of (.*?) <", system)
    # The greeting and closing come from the style profile that the prompt carries, where it has them.
    profile = system.split("Style profile:", 1)[1] if "Style profile:" in system else ""
    greeting = re.search(r"^\W*(Aanhef:\s*([^\s(]+).*)$", profile, re.MULTILINE)
    closing = re.search(r"^\W*(Afsluiting:\s*(.+?)\s*(?:\(\d+x\))?)$", profile, re.MULTILINE)
    rules = [m.group(1).strip() for m in (greeting, closing) if m]
    lines = [f"{greeting.group(2) if greeting else 'Beste'} {name},", "",
             f"Bedankt voor uw bericht over \"{subject}\". Ik kom er zo snel mogelijk op terug."]
    extra = field(user, "Extra instruction from the user")
    if extra:
        lines.append(f"({extra})")
    lines += ["", closing.group(2) if closing else "Met vriendelijke groet,", author.group(1) if author else ""]
    text = "\n".join(lines).strip()
    html = "".join(f"<p>{p.replace(chr(10), '<br>')}</p>" for p in text.split("\n\n"))
    return {"subject": f"Re: {subject}", "bodyText": text, "bodyHtml": html, "confidence": 0.5 + 0.2 * len(rules),
            "notes": f"Stijlregels gebruikt: {'; '.join(rules)}" if rules else "Geen aanhef of afsluiting in het stijlprofiel.",
            "usedStyleRules": rules}


def style(system, user):
    texts = [t.strip() for t in user.split("=== sent message ===") if t.strip()]
    greetings = Counter(t.splitlines()[0].split(",")[0].split(" ")[0] for t in texts)
    closings = Counter(l.strip() for t in texts for l in t.splitlines()[-3:] if l.strip().endswith(","))
    words = sum(len(t.split()) for t in texts) // max(len(texts), 1)
    return {"files": {
        "aanhef-en-afsluiting.md": "# Aanhef en afsluiting\n\n"
            + "".join(f"- Aanhef: {g} ({n}x)\n" for g, n in greetings.most_common(3))
            + "".join(f"- Afsluiting: {c} ({n}x)\n" for c, n in closings.most_common(3)),
        "toon-en-lengte.md": f"# Toon en lengte\n\n- Gemiddeld {words} woorden per bericht ({len(texts)} berichten gelezen)\n",
    }}


def attachment(system, user):
    name = field(user, "File name")
    content = user.split("\nContent (", 1)[1] if "\nContent (" in user else ""
    text = content.split("\n", 1)[1] if "\n" in content else ""
    reasons = []
    if name.lower().endswith(RISKY_EXTENSIONS):
        reasons.append(f"uitvoerbaar bestandstype ({name.rsplit('.', 1)[-1]})")
    hit = re.search(RISKY_CONTENT, text, re.IGNORECASE)
    if hit:
        reasons.append(f"verdachte inhoud ('{hit.group(0)}')")
    first = " ".join(text.split())[:120]
    return {"summary": f"{name}: {first}" if first else name, "isRisky": bool(reasons),
            "riskReason": "; ".join(reasons) if reasons else None}


# Each job's system prompt names the JSON shape it wants; the first key found here tells them apart.
TASKS = [('"isRisky"', attachment), ('"primaryClassification"', classify), ('"usedStyleRules"', draft),
         ('"summaryType"', summarize), ('{"files"', style)]


def answer(system, user):
    handler = next((h for key, h in TASKS if key in system), None)
    if handler is None:
        return "Onbekende taak: het systeemprompt vraagt om geen bekende JSON-vorm."
    return json.dumps(handler(system, user), ensure_ascii=False)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except json.JSONDecodeError:
            return self.reply(400, {"error": {"message": "invalid JSON"}})
        if self.path == "/v1/messages":
            if not self.headers.get("x-api-key"):
                return self.reply(401, {"type": "error", "error": {"type": "authentication_error", "message": "x-api-key header is required"}})
            user = "\n".join(m["content"] if isinstance(m["content"], str) else "".join(p.get("text", "") for p in m["content"])
                             for m in body.get("messages", []) if m.get("role") == "user")
            text = answer(body.get("system", ""), user)
            return self.reply(200, {"content": [{"type": "text", "text": text}]})
        if self.path == "/v1/chat/completions":
            auth = self.headers.get("Authorization", "")
            if not auth.startswith("Bearer ") or not auth[7:].strip():
                return self.reply(401, {"error": {"message": "Missing bearer token", "type": "invalid_request_error"}})
            messages = body.get("messages", [])
            system = "\n".join(m["content"] for m in messages if m.get("role") == "system")
            user = "\n".join(m["content"] for m in messages if m.get("role") == "user")
            return self.reply(200, {"choices": [{"message": {"role": "assistant", "content": answer(system, user)}}]})
        return self.reply(404, {"error": {"message": f"unknown path {self.path}"}})

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18431)
    port = parser.parse_args().port
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

"""Answering part of the llama.cpp stand-ins (llama-server, llama-cli beside this file), which stand in for the
llama.cpp runtime programs these machines lack. There is no model here: each answer is worked out from the
request's own content, by plain word matching, in the JSON shape the prompt asks for:

  guide topics     '{"topics":[1]}' prompt + the listed topics  -> the topic(s) whose title shares the most
                   words with the question (none when nothing is shared);
  guide paragraphs '{"sources":[{"topic":..,"paragraph":..}]}' -> the listed paragraph sharing the most words;
  advice           'REFERENCES: [...]' -> the reference sentences sharing the most words, with their ids;
  certificate text '{"suggestions":[{"field":..' + the JSON lines in the question -> for each allowed field,
                   the line carrying its label, the value after that label, and the whole line as quote;
  certificate page '"readings":[' with an image -> the asked fields as null and no readings (the stand-in cannot
                   read pixels);
  column mappings  '{"suggestions":[{"column":..' + 'Allowed field IDs and labels: {...}' and the columns JSON
                   (llama-cli's standard input) -> each column matched to the label its header resembles most.
"""
import difflib, json, re

STOP = set("a an and are as at be by can do does for from how i if in is it me my of on or our should so that the "
           "their then there this to what when where which who why will with you your into about after before "
           "not no we us its was were has have had any all".split())


def stem(word):
    for suffix in ("ing", "ed", "es", "s"):
        if len(word) > len(suffix) + 3 and word.endswith(suffix):
            return word[: -len(suffix)]
    return word


def words(text):
    return {stem(w) for w in re.findall(r"[a-z0-9]+", (text or "").lower()) if w not in STOP}


def camel_words(name):
    return " ".join(re.findall(r"[A-Z]?[a-z]+|[A-Z]+(?![a-z])|\d+", name)).lower()


def trailing_json(text, marker):
    """Decodes the JSON value that starts at the last occurrence of `marker` in `text`."""
    at = text.rfind(marker)
    if at < 0:
        return None
    try:
        value, _ = json.JSONDecoder().raw_decode(text[at:])
        return value
    except ValueError:
        return None


def field_of(item, name):
    if isinstance(item, dict):
        for key, value in item.items():
            if key.lower() == name.lower():
                return value
    return None


def message_text(content):
    """The text of a chat message's content (a string, or the text parts of a list)."""
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return "\n".join(part.get("text", "") for part in content if isinstance(part, dict) and part.get("type") == "text")
    return ""


# ---- the tasks ----------------------------------------------------------------------------------------
def choose_topics(system, question):
    listed = trailing_json(system, '[{"topic":') or []
    asked = words(question)
    scored = sorted(((len(asked & words(field_of(t, "title"))), field_of(t, "topic")) for t in listed),
                    key=lambda pair: -pair[0])
    if not scored or scored[0][0] == 0:
        return {"topics": []}
    chosen = [scored[0][1]]
    if len(scored) > 1 and scored[1][0] == scored[0][0]:
        chosen.append(scored[1][1])
    return {"topics": chosen}


def choose_paragraphs(system, question):
    listed = trailing_json(system, '[{"topic":') or []
    asked = words(question)
    best = (0, None, None)
    for topic in listed:
        title = words(field_of(topic, "title"))
        for paragraph in field_of(topic, "paragraphs") or []:
            score = len(asked & words(field_of(paragraph, "text"))) + 0.5 * len(asked & title)
            if score > best[0]:
                best = (score, field_of(topic, "topic"), field_of(paragraph, "paragraph"))
    if best[1] is None:
        return {"sources": []}
    return {"sources": [{"topic": best[1], "paragraph": best[2]}]}


def advise(system, question):
    references = trailing_json(system, "[{") if "REFERENCES:" in system else None
    asked = words(question)
    scored = []
    for reference in references or []:
        text = (field_of(reference, "title") or "") + " " + (field_of(reference, "summary") or "")
        scored.append((len(asked & words(text)), reference))
    scored.sort(key=lambda pair: -pair[0])
    if not scored or scored[0][0] == 0:
        return {"answer": "", "sources": []}
    chosen = [r for s, r in scored[:2] if s * 2 >= scored[0][0]]
    sentences = []
    for reference in chosen:
        for sentence in re.split(r"(?<=[.!?])\s+", field_of(reference, "summary") or ""):
            sentences.append((len(asked & words(sentence)), sentence))
    sentences.sort(key=lambda pair: -pair[0])
    answer, count = [], 0
    for score, sentence in sentences[:2]:
        if score == 0 or count + len(sentence.split()) > 90:
            break
        answer.append(sentence)
        count += len(sentence.split())
    return {"answer": " ".join(answer), "sources": [field_of(r, "id") for r in chosen]}


SYNONYMS = {
    "number": r"(?:number\b|no\.|no\b|#|id\b)",
    "reference": r"(?:reference\b|ref\b\.?|number\b|no\.|no\b|#)",
    "issuer": r"(?:issuer\b|issued by\b|laboratory\b|lab\b)",
    "order": r"(?:order\b|order no\.|order #)",
}


def label_pattern(field):
    parts = camel_words(field).split()
    head = re.escape(parts[0])
    if len(parts) == 1:
        return rf"(?<!\S){head}\b"
    tail = SYNONYMS.get(parts[-1], re.escape(parts[-1]) + r"\b")
    alternatives = [rf"{head}\s*{tail}"]
    if parts[-1] == "issuer":
        alternatives = [rf"(?:{head}\s*)?issued by\b", rf"{head}\s*issuer\b", r"calibration laboratory\b", r"laboratory name\b"]
    if field == "purchaseOrder":
        alternatives.append(r"po\s*(?:number\b|no\.|no\b|#)")
    if field == "jobReference":
        alternatives.append(r"work order\b")
    if field == "certificateNumber":
        alternatives.append(r"cert(?:ificate)?\s+id\b")
    return r"(?<!\S)(?:" + "|".join(alternatives) + ")"


def read_certificate_lines(system, question):
    allowed = re.search(r"Allowed fields:\s*([A-Za-z, ]+)\.", system)
    fields = [f.strip() for f in allowed.group(1).split(",")] if allowed else []
    try:
        lines = json.loads(question)
    except ValueError:
        lines = []
    patterns = {f: re.compile(label_pattern(f), re.IGNORECASE) for f in fields}
    suggestions = []
    for field in fields:
        for line in lines if isinstance(lines, list) else []:
            text = field_of(line, "text") or ""
            found = patterns[field].search(text)
            if not found:
                continue
            rest = text[found.end():]
            # The value runs up to the next label of any field on the same line.
            stops = [m.start() for p in patterns.values() for m in p.finditer(rest) if m.start() > 0]
            value = rest[: min(stops)] if stops else rest
            value = value.strip().lstrip(":=").strip()
            if value:
                suggestions.append({"field": field, "value": value, "page": field_of(line, "page"),
                                    "line": field_of(line, "line"), "quote": text})
                break
    return {"suggestions": suggestions}


def read_certificate_page(system):
    shape = trailing_json(system, '{"certificateNumber"') or {}
    answer = {key: None for key in shape if key != "readings"}
    answer["readings"] = []
    return answer


def similarity(header, label, field):
    a, b, c = words(header), words(label), words(camel_words(field))
    jaccard = max(len(a & b) / len(a | b) if a | b else 0, len(a & c) / len(a | c) if a | c else 0)
    ratio = max(difflib.SequenceMatcher(None, header.lower().strip(), label.lower()).ratio(),
                difflib.SequenceMatcher(None, re.sub(r"\W", "", header.lower()), field.lower()).ratio())
    return max(jaccard, 0.9 * ratio)


def map_columns(system, data):
    marker = "Allowed field IDs and labels:"
    at = system.find(marker)
    try:
        labels = json.JSONDecoder().raw_decode(system[at + len(marker):].strip())[0] if at >= 0 else {}
    except ValueError:
        labels = {}
    try:
        columns = json.loads(data)
    except ValueError:
        columns = []
    pairs = []
    for column in columns if isinstance(columns, list) else []:
        header = field_of(column, "header") or ""
        for field, label in labels.items():
            pairs.append((similarity(header, str(label), field), field_of(column, "column"), field))
    pairs.sort(key=lambda p: -p[0])
    used_columns, used_fields, suggestions = set(), set(), []
    for score, column, field in pairs:
        if score < 0.5 or column in used_columns or field in used_fields:
            continue
        used_columns.add(column)
        used_fields.add(field)
        suggestions.append({"column": column, "field": field, "confidence": round(min(score, 1.0), 2)})
    suggestions.sort(key=lambda s: s["column"])
    return {"suggestions": suggestions}


def answer(system, question):
    """The answer text for one system prompt and one user turn."""
    if '{"topics":[' in system:
        value = choose_topics(system, question)
    elif '{"sources":[{"topic"' in system:
        value = choose_paragraphs(system, question)
    elif "REFERENCES:" in system:
        value = advise(system, question)
    elif '"readings":[' in system:
        value = read_certificate_page(system)
    elif '{"suggestions":[{"field"' in system:
        value = read_certificate_lines(system, question)
    elif '{"suggestions":[{"column"' in system:
        value = map_columns(system, question)
    else:
        # No task this stand-in knows: it answers with the question's own words it was given.
        value = {"answer": " ".join(question.split()[:60])}
    return json.dumps(value, ensure_ascii=False, separators=(",", ":"))


def tokens(text):
    """A rough token count (about four UTF-8 bytes a token), for the n-predict / max_tokens limits."""
    return (len(text.encode("utf-8")) + 3) // 4


def limit(text, maximum):
    """(text, finished): the answer cut at `maximum` tokens, as a model stopped by its limit would be."""
    if maximum is None or maximum < 0 or tokens(text) <= maximum:
        return text, True
    return text.encode("utf-8")[: maximum * 4].decode("utf-8", "ignore"), False

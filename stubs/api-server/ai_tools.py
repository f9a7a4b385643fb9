"""Stand-in for the app's AI web API: the AI tool endpoint (POST /v1/ai/tool).

No model is called. Every reply is built by rules from what the request carries (tool, keyword
and params such as topic, message, counts, format, language) in the shape that the app's parser
for that tool reads: markdown, labelled text (PUZZLE:/HINT:, STEPS:, OVERALL:, ...) or JSON
(test papers, gradings, syllabi, goal questions). Python 3 standard library only.

server.py imports this module and routes the paths in AI_PATHS (see ROUTES-AI.md) to
handle_ai_request(path, body, user) -> (status, body).

The stand-in never grants a paid subscription: the meter snapshot it returns always describes an
unsubscribed user.
"""

import json
import random
import re
import threading
import urllib.parse

AI_PATHS = ("/v1/ai/tool",)

# Same cap the app applies per reply, so the server's running total matches the client's charge.
MAX_CHARGE_PER_REPLY = 3000

_meter_totals = {}
_meter_lock = threading.Lock()
# Dashboard summaries the app uploads (action student_dashboard_sync), per account uid.
dashboard_uploads = {}

STOP = set("""a an the and or but of to in on at by for with from into about as is are was were be
been being it its this that these those there their them they you your yours we our i me my he she
his her what which who whom why how when where do does did can could should would will shall may
might must not no yes so than then too very just also only some any all each every more most such
own same other please tell explain describe give show me us let lets make write""".split())


# ----------------------------------------------------------------------------- entry point

def handle_ai_request(path, body, user):
    route = "/" + (path or "").split("?", 1)[0].strip("/")
    if route not in AI_PATHS:
        return 404, {"error": "not_found", "detail": "not_found"}
    if not isinstance(body, dict):
        return 400, {"error": "message_required", "fail_reason": "The request body must be a JSON object."}
    params = body.get("params") or {}
    if not isinstance(params, dict):
        return 400, {"error": "message_required", "fail_reason": "params must be an object of strings."}
    r = Req(str(body.get("keyword") or ""), str(body.get("tool") or ""),
            {str(k): "" if v is None else str(v) for k, v in params.items()})
    if not r.keyword.strip() and not any(r.p.get(k, "").strip() for k in
                                         ("topic", "action", "summary", "conversation", "draft", "paper_json")):
        return 400, {"error": "message_required", "fail_reason": "Please type a message and try again."}

    if r.p.get("action") == "student_dashboard_sync":
        return dashboard_sync(r, user)
    out = _dispatch(r)
    if isinstance(out, str):
        out = {"reply": out}
    reply = out.get("reply") or ""
    if out.pop("talk", False) and r.talk:
        reply, ssml = _talk_wrap(reply)
        out["reply"] = reply
        out["spoken_ssml"] = ssml

    prompt_tokens = max(1, (len(r.keyword) + len(json.dumps(r.p))) // 4)
    completion_tokens = max(1, len(reply) // 4)
    total = prompt_tokens + completion_tokens
    resp = {
        "reply": reply,
        "keyword": None,
        "error": None,
        "fail_reason": None,
        "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": completion_tokens, "total_tokens": total},
        "meter_snapshot": _meter_snapshot(r, user, total),
        "cache_hit": False,
    }
    resp.update(out)
    return 200, resp


def _meter_snapshot(r, user, total):
    meter_id = r.p.get("client_meter_user_id", "").strip()
    if not meter_id and isinstance(user, dict):
        meter_id = str(user.get("uid") or user.get("user_id") or user.get("id") or "")
    try:
        ads = max(0, int(r.p.get("client_meter_ads_watched") or 0))
    except ValueError:
        ads = 0
    with _meter_lock:
        used = _meter_totals.get(meter_id, 0) + min(total, MAX_CHARGE_PER_REPLY)
        _meter_totals[meter_id] = used
    # Only what the stand-in knows for sure: its own running total (which the client treats as a
    # floor) and the ads count it was sent. No plan, no subscription, ever.
    return {"meter_user_id": meter_id or None, "total_tokens": used, "ads_watched": ads,
            "subscription_active": False, "plan": None}


# ----------------------------------------------------------------------------- request helpers

class Req:
    def __init__(self, keyword, tool, params):
        self.keyword = keyword.strip()
        self.tool = re.sub(r"\s+", " ", tool.strip().lower())
        self.p = params
        # Chat turns arrive as a "U:/A:" transcript; their command is in the last user turn.
        head = _last_user(self.keyword) if re.match(r"^(\[media\]\s*)?[UA]:\s", self.keyword) else self.keyword
        m = re.match(r"^(/[a-z_]+)\b", head, re.I)
        self.cmd = m.group(1).lower() if m else ""
        self.rest = head[m.end():].strip() if m else head
        self.talk = params.get("talk_with_ai", "") in ("1", "true", "True")
        self.stage = params.get("stage", "").upper()

    def topic(self, default="this topic"):
        t = self.p.get("topic", "").strip() or _first_line(self.rest) or _last_user(self.keyword)
        return _clean(t) or default

    def message(self):
        """The learner's latest message: the last "U:" block of a transcript, else the keyword."""
        return _last_user(self.keyword) or self.rest

    def language(self):
        m = re.search(r"Reply entirely in ([A-Za-z\- ]+?)\.", self.keyword) or \
            re.search(r"Explain only in ([A-Za-z\- ]+?) \(bridge", self.keyword)
        return (m.group(1).strip() if m else "") or self.p.get("language", "").strip() or "English"

    def num(self, key, default, lo=1, hi=100):
        try:
            return max(lo, min(hi, int(float(self.p.get(key, "") or default))))
        except ValueError:
            return default


def _first_line(s):
    return (s or "").strip().split("\n", 1)[0].strip()


def _last_user(text):
    blocks = re.split(r"(?m)^(?=[UA]:\s)", text or "")
    users = [b[2:].strip() for b in blocks if b.startswith("U:")]
    return users[-1] if users else ""


def _clean(s, limit=90):
    s = re.sub(r"\s+", " ", (s or "").strip().strip("\"'“”"))
    s = re.sub(r"^(/[a-z_]+\s*)+", "", s, flags=re.I)
    s = re.sub(r"\s*--[a-z]+\s*", " ", s).strip()
    s = s.rstrip(" .?!:;,")
    return s[:limit].rsplit(" ", 1)[0] if len(s) > limit else s


def _cap(s):
    return s[:1].upper() + s[1:] if s else s


def _words(s):
    return re.findall(r"[A-Za-z\u00C0-\u024F\u0900-\u097F0-9']+", s or "")


def _keywords(s, n=6):
    seen, out = set(), []
    for w in _words(s):
        lw = w.lower()
        if len(lw) >= 4 and lw not in STOP and lw not in seen:
            seen.add(lw)
            out.append(w)
    return out[:n]


def _rng(*parts):
    return random.Random("|".join(str(p) for p in parts))


def _plain(md):
    t = re.sub(r"```.*?```", " ", md, flags=re.S)
    t = re.sub(r"(?m)^\s*(#+|[-*•]|\d+[.)]|\|)\s*", "", t)
    t = re.sub(r"[*_`|>#]+", "", t)
    return re.sub(r"\s+", " ", t).strip()


def _talk_wrap(md):
    body = "\n".join(l for l in md.splitlines() if not re.match(r"\s*(#|\*[^*].*\*\s*$|\[/?[A-Z_]+\])", l))
    paras = [p for p in re.split(r"\n\s*\n", body) if _plain(p)]
    spoken = " ".join(_plain(p) for p in paras[:2])[:700]
    spoken = spoken.replace("&", "and").replace("<", " ").replace(">", " ")
    ssml = "<speak>" + spoken + "</speak>"
    return md.rstrip() + "\n\n---SPOKEN_SSML---\n" + ssml, ssml


# ----------------------------------------------------------------------------- topic knowledge

# The ten facets every topic is explained through; descriptions name the topic itself.
FACETS = [
    ("Introduction", "what {t} is, why it matters and where it is met"),
    ("Key terms", "the basic vocabulary and definitions used when studying {t}"),
    ("Core principles", "the main rules and ideas that explain how {t} works"),
    ("Types and classification", "the different kinds and categories found within {t}"),
    ("Processes and methods", "the step-by-step methods used to work with {t}"),
    ("Applications", "how {t} is used in everyday life, work and technology"),
    ("History and development", "how ideas about {t} developed over time"),
    ("Common misconceptions", "mistakes learners often make about {t} and how to avoid them"),
    ("Problem solving", "applying the ideas of {t} to questions and exercises"),
    ("Review and connections", "how the ideas of {t} link together and to other subjects"),
]

LANG_UNITS = [
    ("Getting started with {t}", ["Sounds, letters and pronunciation", "Greetings and introductions",
                                  "Polite everyday phrases"]),
    ("Everyday {t}", ["Numbers, days and telling the time", "Family and people around you",
                      "Food, shopping and prices"]),
    ("Building sentences in {t}", ["Present tense of common verbs", "Asking questions and saying no",
                                   "Describing things with adjectives"]),
    ("Conversations in {t}", ["Directions and travel", "Talking about your day (past tense)",
                              "Review conversation: putting it all together"]),
]


def facets(topic):
    return [(name, desc.format(t=topic)) for name, desc in FACETS]


def syllabus_chapters(topic, language_course=False):
    if language_course:
        return [(c.format(t=topic), [f"{s} in {topic}" if i == 0 else s for i, s in enumerate(subs)])
                for c, subs in LANG_UNITS]
    f = [n for n, _ in facets(topic)]
    return [
        (f"Foundations of {topic}", [f"{f[0]} to {topic}", f"{f[1]} of {topic}"]),
        (f"Core ideas of {topic}", [f"{f[2]} of {topic}", f"{f[3]} in {topic}"]),
        (f"{_cap(topic)} in practice", [f"{f[4]} in {topic}", f"{f[5]} of {topic}", f"{f[8]} with {topic}"]),
        (f"Perspective and review", [f"{f[6]} of {topic}", f"{f[7]} about {topic}", f"{f[9]} in {topic}"]),
    ]


def topic_markdown(topic, question="", depth=1):
    """A markdown explanation of a topic, shaped by the kind of question asked."""
    t = topic
    q = question.lower()
    fs = facets(t)
    kw = _keywords(question or t, 4)
    lines = [f"## {_cap(t)}", ""]
    if q.startswith(("how", "steps", "way")) or " how " in f" {q} ":
        lines += [f"Here is a clear way to approach **{t}**, step by step.", "",
                  f"1. **Understand the goal** — be clear about what {t} is meant to achieve.",
                  f"2. **Learn the key terms** — {fs[1][1]}.",
                  f"3. **Apply the core principles** — {fs[2][1]}.",
                  f"4. **Practise** — work through small examples, then harder ones.",
                  f"5. **Check and review** — compare your result with the rules and fix gaps.", ""]
    elif q.startswith("why") or " why " in f" {q} ":
        lines += [f"**{_cap(t)}** matters for a few connected reasons:", "",
                  f"- **It explains something real** — {fs[0][1]}.",
                  f"- **It is used widely** — {fs[5][1]}.",
                  f"- **It builds understanding** — {fs[9][1]}.", ""]
    else:
        lines += [f"**{_cap(t)}** is best understood by looking at {fs[0][1]}.", "",
                  "### Key ideas"] + [f"- **{n}** — {d}." for n, d in fs[1:4 + depth]] + [""]
    lines += ["### Example",
              f"Think of a simple, everyday situation that involves {t}: name the parts involved, "
              f"apply one rule from the key ideas, and predict what happens. Then check your prediction.", ""]
    if kw:
        lines += [f"**Words to remember:** {', '.join(kw)}", ""]
    lines += ["### Quick check", f"Can you explain {t} in one sentence to a friend? Try it, and I'll give feedback."]
    return "\n".join(lines)


# ----------------------------------------------------------------------------- dispatch

def _dispatch(r):
    action = r.p.get("action", "").lower()
    if r.stage == "SYLLABUS" or r.cmd == "/syllabus":
        return syllabus(r)
    if action == "student_dashboard_section":
        return dashboard(r)
    if action == "debate_dashboard_section":
        return debate_section(r)
    if action == "test_grade" or r.cmd == "/grade" or ("paper_json" in r.p and "user_responses" in r.p):
        return test_grade(r)
    if action == "test_paper" or (r.tool == "test" and r.cmd in ("/paper", "/test")):
        return test_paper(r)
    if r.p.get("memory_digest") == "1" or r.keyword.startswith("MEMORY_DIGEST"):
        return memory_digest(r)
    handler = TOOLS.get(r.tool)
    if handler:
        return handler(r)
    if r.cmd in ("/teach", "/doubt", "/recap", "/drill", "/visualize"):
        return study(r)
    return chat(r)


# ----------------------------------------------------------------------------- study

def syllabus(r):
    topic = _clean(r.p.get("topic") or r.rest) or "General knowledge"
    lang_course = r.p.get("type", "").lower() == "learn_lang" or r.tool == "learnlang"
    chapters = syllabus_chapters(topic, lang_course)
    data = {"chapters": [{"chapter": c, "subPoints": s} for c, s in chapters]}
    md = "\n".join(f"## {c}\n" + "\n".join(f"- {s}" for s in subs) for c, subs in chapters)
    return {"reply": md, "syllabus_json": json.dumps(data, ensure_ascii=False),
            "points": [s for _, subs in chapters for s in subs]}


def _lesson_ctx(r):
    point = (r.p.get("lesson_point") or r.p.get("current_lesson_point") or r.p.get("point")
             or r.p.get("sub_point") or "").strip()
    chapter = (r.p.get("lesson_chapter") or r.p.get("chapter") or "").strip()
    subject = (r.p.get("course_subject") or r.p.get("subject") or r.p.get("topic") or "").strip()
    return _clean(point) or _clean(chapter) or _clean(subject) or "this lesson", chapter, subject


CODING = re.compile(r"\b(python|java|javascript|c\+\+|c#|programming|coding|code|algorithm|html|css|sql)\b", re.I)


def study(r):
    point, chapter, subject = _lesson_ctx(r)
    ctx = " · ".join(x for x in (subject, chapter) if x and x != point)
    head = f"## {_cap(point)}" + (f"\n*{ctx}*" if ctx else "")
    if r.cmd == "/doubt":
        m = re.findall(r"/doubt\s+(.+?)(?:\n\s*\n|$)", r.keyword, re.S)
        q = _clean(m[-1] if m else r.message(), 200)
        md = (f"{head}\n\n**Your question:** {q}\n\n" + topic_markdown(point, q, 0).split("\n", 2)[2]
              + f"\n\nIn short: {q.rstrip('?')} comes back to {facets(point)[2][1]}.")
    elif r.cmd == "/recap":
        fs = facets(point)
        md = (f"{head}\n\n### Summary\n" + "\n".join(f"- **{n}:** {d}." for n, d in fs[:5])
              + f"\n\n### Remember\nIf you can explain {point} in your own words and solve one example, "
                f"you are ready for the next point.")
    elif r.cmd == "/drill":
        coding = CODING.search(" ".join((point, chapter, subject)))
        items = [f"Explain **{point}** in two or three sentences of your own.",
                 f"Give one real-life example where {point} is used.",
                 f"What is a common mistake about {point}? How would you avoid it?",
                 f"Write a short quiz question about {point} and answer it."]
        md = f"## Practice — {point}\n\n" + "\n".join(f"{i}. {s}" for i, s in enumerate(items, 1))
        if coding:
            lang_name = (coding.group(1) if coding.group(1).lower() not in ("programming", "coding", "code", "algorithm")
                         else "python").lower()
            md += f"\n\n### Coding task\nWrite a small program that demonstrates {point}.\n\n" + \
                  f"```{_fence(lang_name)}\n{starter_code(lang_name, point)}\n```"
    else:
        md = head + "\n\n" + topic_markdown(point, "", 1).split("\n", 2)[2]
    return {"reply": md, "talk": True, "image_decision": {"image_query": _clean(f"{point} {subject}", 80)}}


# ----------------------------------------------------------------------------- test papers

WEIGHTS = {"MCQ": 1, "TRUE_FALSE": 1, "FILL_BLANK": 1, "MATCHING": 2, "SHORT": 2, "LONG": 4, "CASE_STUDY": 4}
TYPE_PLAN = {"mcq": ["MCQ"], "short": ["SHORT"], "long": ["LONG"], "tf": ["TRUE_FALSE"],
             "fill": ["FILL_BLANK"], "match": ["MATCHING"], "case": ["CASE_STUDY"],
             "mixed": ["MCQ", "TRUE_FALSE", "FILL_BLANK", "SHORT", "MATCHING", "MCQ", "LONG", "SHORT"]}
DEFAULT_COUNT = {"mcq": 10, "tf": 10, "fill": 8, "short": 5, "long": 3, "match": 3, "case": 2, "mixed": 8}


def _split_marks(types, total):
    w = [WEIGHTS[t] for t in types]
    raw = [total * x / sum(w) for x in w]
    marks = [max(1, int(m)) for m in raw]
    order = sorted(range(len(types)), key=lambda i: raw[i] - int(raw[i]), reverse=True)
    i = 0
    while sum(marks) < total:
        marks[order[i % len(order)]] += 1
        i += 1
    while sum(marks) > total:
        j = max(range(len(marks)), key=lambda k: marks[k])
        marks[j] -= 1
    return marks


def _phrases(text, topic, n):
    """Key phrases an answer must mention; the topic's own words would match any answer."""
    own = {w.lower() for w in _words(topic)}
    return [w for w in _keywords(text, n + len(own)) if w.lower() not in own][:n]


def _question(kind, i, qid, marks, topic, fs, rng):
    name, desc = fs[i % len(fs)]
    others = [x for x in fs if x[0] != name]
    q = {"id": qid, "type": kind, "maxScore": marks}
    if kind == "MCQ":
        opts = [name] + [o[0] for o in rng.sample(others, 3)]
        rng.shuffle(opts)
        q.update(prompt=f"In {topic}, which area covers {desc}?", options=opts, correctOptionIndex=opts.index(name))
    elif kind == "TRUE_FALSE":
        shown = name if rng.random() < 0.5 else rng.choice(others)[0]
        q.update(prompt=f"True or false: in {topic}, \"{shown}\" is the area that covers {desc}.",
                 options=["True", "False"], trueFalseCorrect=shown == name, correctOptionIndex=0 if shown == name else 1)
    elif kind == "FILL_BLANK":
        q.update(prompt=f"Fill in the blank: in {topic}, the area that covers {desc} is called ____.",
                 fillBlanks=[{"token": "____", "correctAnswer": name}])
    elif kind == "MATCHING":
        picked = [fs[(i + k) % len(fs)] for k in range(4)]
        right = [d for _, d in picked]
        rng.shuffle(right)
        q.update(prompt=f"Match each area of {topic} with what it covers.",
                 matchingLeft=[n for n, _ in picked], matchingRight=right,
                 correctRightIndexByLeft=[right.index(d) for _, d in picked])
    elif kind in ("SHORT", "LONG"):
        ask = (f"In two or three sentences, explain the {name.lower()} of {topic}." if kind == "SHORT" else
               f"Discuss the {name.lower()} of {topic} in detail. Use at least one example and explain why it matters.")
        model = f"The {name.lower()} of {topic} is about {desc}."
        if kind == "LONG":
            model += f" A good answer defines the idea, gives an example of it, and links it to {fs[(i + 1) % len(fs)][1]}."
        q.update(prompt=ask, modelAnswer=model, keyPhrases=_phrases(desc + " " + name, topic, 4 if kind == "SHORT" else 6))
    else:  # CASE_STUDY
        first = max(1, marks // 2)
        q.update(scenario=(f"A class is preparing a project on {topic}. The team must present {fs[5][1]}, "
                           f"and one member keeps confusing it with {fs[3][1]}."),
                 subQuestions=[
                     _question("MCQ", 5, f"{qid}a", first, topic, fs, rng),
                     _question("SHORT", 7, f"{qid}b", max(1, marks - first), topic, fs, rng)])
        q.pop("maxScore")
    return q


def test_paper(r):
    topic = _clean(r.p.get("topic") or r.rest) or "General knowledge"
    ttype = (r.p.get("test_type") or r.p.get("format") or "mixed").strip().lower()
    plan = TYPE_PLAN.get(ttype, TYPE_PLAN["mixed"])
    total = r.num("total_marks", 10, 1, 500)
    count = r.num("max_questions", DEFAULT_COUNT.get(ttype, 8), 1, 60)
    count = min(count, max(1, total // (2 if plan == ["CASE_STUDY"] else 1)))
    types = [plan[k % len(plan)] for k in range(count)]
    marks = _split_marks(types, total)
    rng = _rng(topic, ttype, total, count, random.random())
    fs = facets(topic)
    start = rng.randrange(len(fs))
    questions = [_question(k, start + n, str(n + 1), m, topic, fs, rng) for n, (k, m) in enumerate(zip(types, marks))]
    paper = {"topic": topic, "durationMinutes": r.num("duration_minutes", 20, 1, 600), "testType": ttype,
             "totalMarks": total, "language": r.p.get("language") or "English", "questions": questions}
    return json.dumps(paper, ensure_ascii=False)


def _leaves(questions):
    for q in questions or []:
        subs = q.get("subQuestions") or q.get("questions") or q.get("sub_questions")
        if subs:
            yield from _leaves(subs)
        else:
            yield q


def _norm(s):
    return " ".join(re.sub(r"[^\w\s]", " ", str(s or "").lower()).split())


def _grade_one(q, a):
    kind = str(q.get("type") or "").upper().replace("-", "_").replace(" ", "_")
    mx = float(q.get("maxScore") or 1)
    a = a or {}
    opts = q.get("options") or []
    sel = a.get("mcqSelectedOptionIndex")
    text = (a.get("textAnswer") or "").strip()
    res = {"id": str(q.get("id")), "maxScore": mx}
    if kind in ("MCQ",):
        ci = q.get("correctOptionIndex")
        ok = sel is not None and sel == ci
        res.update(userAnswer=opts[sel] if isinstance(sel, int) and 0 <= sel < len(opts) else None,
                   correctAnswer=opts[ci] if isinstance(ci, int) and 0 <= ci < len(opts) else None,
                   score=mx if ok else 0.0, isCorrect=ok)
    elif kind in ("TRUE_FALSE", "TF", "TRUEFALSE"):
        truth = q.get("trueFalseCorrect")
        if truth is None:
            truth = q.get("correctOptionIndex") == 0
        given = a.get("trueFalseSelected")
        if given is None and isinstance(sel, int):
            given = sel == 0
        ok = given is not None and bool(given) == bool(truth)
        res.update(userAnswer=None if given is None else ("True" if given else "False"),
                   correctAnswer="True" if truth else "False", score=mx if ok else 0.0, isCorrect=ok)
    elif kind in ("FILL_BLANK", "FILL_IN_BLANKS", "FILL"):
        blanks = q.get("fillBlanks") or []
        answers = [x.strip() for x in re.split(r"[,;\n]", text)] if len(blanks) > 1 else [text]
        hits = sum(1 for k, b in enumerate(blanks)
                   if k < len(answers) and _norm(answers[k]) and _norm(answers[k]) == _norm(b.get("correctAnswer")))
        frac = hits / len(blanks) if blanks else 0
        res.update(userAnswer=text or None, correctAnswer=", ".join(b.get("correctAnswer", "") for b in blanks),
                   score=round(mx * frac, 2), isCorrect=frac == 1)
    elif kind in ("MATCHING", "MATCH"):
        left = q.get("matchingLeft") or []
        right = q.get("matchingRight") or []
        key = q.get("correctRightIndexByLeft") or []
        given = a.get("matchingRightIndexByLeft") or {}
        hits = sum(1 for k in range(len(left)) if k < len(key) and given.get(str(k)) == key[k])
        frac = hits / len(left) if left else 0

        def pairs(m):
            return "; ".join(f"{left[k]} → {right[v]}" for k, v in m if 0 <= v < len(right))
        res.update(userAnswer=pairs(sorted((int(k), v) for k, v in given.items() if str(k).isdigit())) or None,
                   correctAnswer=pairs(enumerate(key)), score=round(mx * frac, 2), isCorrect=frac == 1)
    else:  # SHORT / LONG and anything written
        phrases = q.get("keyPhrases") or _keywords(q.get("modelAnswer") or "", 5)
        got = [p for p in phrases if _norm(p) and _norm(p) in _norm(text)]
        frac = len(got) / len(phrases) if phrases else (1.0 if text else 0.0)
        if text and len(_words(text)) < 4:
            frac = min(frac, 0.25)
        missing = [p for p in phrases if p not in got]
        res.update(userAnswer=text or None, correctAnswer=q.get("modelAnswer"), score=round(mx * frac, 2),
                   isCorrect=frac >= 0.75,
                   feedback=("No answer given." if not text else
                             f"You covered {len(got)} of {len(phrases)} key points."
                             + (f" Missing: {', '.join(missing)}." if missing else " Well done.")))
    res.setdefault("feedback", "Correct." if res.get("isCorrect") else
                   ("Not answered." if res.get("userAnswer") is None else "Not quite — see the correct answer."))
    res["explanation"] = q.get("modelAnswer") or (f"The correct answer is {res.get('correctAnswer')}."
                                                  if res.get("correctAnswer") else None)
    return res


def test_grade(r):
    try:
        paper = json.loads(r.p.get("paper_json") or "{}")
        answers = json.loads(r.p.get("user_responses") or r.p.get("responses") or "[]")
    except ValueError:
        return {"reply": "", "error": "internal_error", "fail_reason": "grading json: paper or answers unreadable"}
    by_id = {str(a.get("id")): a for a in answers if isinstance(a, dict)}
    results = [_grade_one(q, by_id.get(str(q.get("id")))) for q in _leaves(paper.get("questions"))]
    got = round(sum(x["score"] for x in results), 2)
    mx = round(sum(x["maxScore"] for x in results), 2)
    pct = round(100 * got / mx) if mx else 0
    weak = [x["id"] for x in results if not x.get("isCorrect")]
    summary = (f"You scored {got:g} out of {mx:g} ({pct}%). "
               + ("Excellent work — every answer was right." if not weak else
                  f"Review question{'s' if len(weak) > 1 else ''} {', '.join(weak)} to improve."))
    return json.dumps({"topic": paper.get("topic"), "totalScore": got, "maxScore": mx, "summary": summary,
                       "questionResults": results}, ensure_ascii=False)


# ----------------------------------------------------------------------------- logic booster

NAMES = ["Asha", "Ben", "Chen", "Dara", "Emil", "Farah", "Gopal", "Hana"]
WORD_BANK = {
    "fruit": ["apple", "mango", "grape", "lemon", "banana", "orange", "cherry", "papaya", "apricot", "pineapple"],
    "animal": ["tiger", "zebra", "camel", "rabbit", "donkey", "parrot", "giraffe", "dolphin", "elephant", "kangaroo"],
    "country": ["india", "japan", "egypt", "france", "brazil", "canada", "mexico", "germany", "australia", "argentina"],
    "colour": ["green", "purple", "yellow", "maroon", "violet", "magenta", "crimson", "turquoise"],
}
ORDINAL = ["first", "second", "third", "fourth", "fifth", "sixth"]


def _seq_puzzle(level, rng):
    a = rng.randint(1, 9)
    if level == "easy":
        d = rng.randint(2, 9)
        seq = [a + d * k for k in range(6)]
    elif level == "medium":
        if rng.random() < 0.5:
            q = rng.choice([2, 3])
            seq = [a * q ** k for k in range(6)]
        else:
            d = rng.randint(1, 4)
            seq = [a]
            for k in range(5):
                seq.append(seq[-1] + d + k)
    else:
        if rng.random() < 0.5:
            b = rng.randint(1, 9)
            seq = [a, b]
            while len(seq) < 7:
                seq.append(seq[-1] + seq[-2])
        else:
            d1, d2, b = rng.randint(2, 5), rng.randint(3, 7), rng.randint(10, 30)
            seq = [a + d1 * (k // 2) if k % 2 == 0 else b + d2 * (k // 2) for k in range(8)]
    shown = seq[:-1]
    text = (f"A number sequence follows one fixed rule: {', '.join(map(str, shown))}. "
            f"Which number comes next in the sequence?")
    return text, "Compare each number with the one before it (or two before it) and look for the rule."


def _order_puzzle(level, rng):
    n = {"easy": 3, "medium": 4}.get(level, 5)
    people = rng.sample(NAMES, n)
    order = people[:]
    rng.shuffle(order)
    clues = []
    for k in range(n - 1):
        x, y = order[k], order[k + 1]
        clues.append(f"{y} finished immediately after {x}." if rng.random() < 0.5 else
                     f"{x} finished immediately before {y}.")
    rng.shuffle(clues)
    place = rng.randrange(n)
    listed = ", ".join(people[:-1]) + " and " + people[-1]
    text = (f"{_cap(['three', 'four', 'five'][n - 3])} friends, {listed}, ran a race with no ties. "
            + " ".join(clues) + f" Who finished in {ORDINAL[place]} place?")
    return text, "Chain the clues together: link each pair of runners until the whole order is fixed."


def _word_puzzle(level, rng):
    cat = rng.choice(list(WORD_BANK))
    pool = [w for w in WORD_BANK[cat] if (len(w) <= 5 if level == "easy" else len(w) <= 7 if level == "medium" else len(w) >= 6)]
    word = rng.choice(pool or WORD_BANK[cat])
    letters = list(word.upper())
    while "".join(letters) == word.upper():
        rng.shuffle(letters)
    article = "an" if cat[0] in "aeiou" else "a"
    text = (f"The letters {'-'.join(letters)} can be rearranged to spell the name of {article} {cat}. "
            f"Which {cat} is it?")
    return text, f"It starts with the letter {word[0].upper()}."


def logic_new(r):
    m = re.match(r"/puzzle\s+(easy|medium|hard)?\s*(patterns|deduction|numbers|words|mixed)?", r.keyword, re.I)
    level = (m.group(1) if m and m.group(1) else "easy").lower()
    cat = (m.group(2) if m and m.group(2) else "mixed").lower()
    rng = random.Random()
    if cat == "mixed":
        cat = rng.choice(["patterns", "deduction", "words"])
    maker = {"patterns": _seq_puzzle, "numbers": _seq_puzzle, "deduction": _order_puzzle, "words": _word_puzzle}[cat]
    text, hint = maker(level, rng)
    return f"PUZZLE: {text}\nHINT: {hint}"


def solve_puzzle(text):
    """Works out the answer of a puzzle this stand-in produced, from its text alone."""
    m = re.search(r"rule:\s*([-\d,\s]+)\.", text)
    if m:
        s = [int(x) for x in re.findall(r"-?\d+", m.group(1))]
        d = [b - a for a, b in zip(s, s[1:])]
        if len(set(d)) == 1:
            return str(s[-1] + d[0]), f"Each number goes up by {d[0]}, so the next is {s[-1]} + {d[0]} = {s[-1] + d[0]}."
        if all(x != 0 for x in s[:-1]) and all(b % a == 0 for a, b in zip(s, s[1:])) and len({b // a for a, b in zip(s, s[1:])}) == 1:
            q = s[1] // s[0]
            return str(s[-1] * q), f"Each number is {q} times the one before, so the next is {s[-1]} × {q} = {s[-1] * q}."
        dd = [b - a for a, b in zip(d, d[1:])]
        if len(set(dd)) == 1:
            nxt = s[-1] + d[-1] + dd[0]
            return str(nxt), f"The gaps grow by {dd[0]} each time ({', '.join(map(str, d))}), so the next gap is {d[-1] + dd[0]} and the answer is {nxt}."
        if all(s[k] == s[k - 1] + s[k - 2] for k in range(2, len(s))):
            return str(s[-1] + s[-2]), f"Each number is the sum of the two before it: {s[-2]} + {s[-1]} = {s[-1] + s[-2]}."
        ev, od = s[0::2], s[1::2]
        nxt_list = ev if len(s) % 2 == 0 else od
        other = od if nxt_list is ev else ev
        if len(nxt_list) >= 2 and len({b - a for a, b in zip(nxt_list, nxt_list[1:])}) == 1 and \
                len({b - a for a, b in zip(other, other[1:])}) <= 1:
            step = nxt_list[1] - nxt_list[0]
            return str(nxt_list[-1] + step), (f"Two sequences alternate; the one due next goes up by {step}, "
                                              f"so the answer is {nxt_list[-1]} + {step} = {nxt_list[-1] + step}.")
        return None, None
    pairs = re.findall(r"(\w+) finished immediately (before|after) (\w+)\.", text)
    if pairs:
        nxt = {}
        for a, rel, b in pairs:
            x, y = (a, b) if rel == "before" else (b, a)
            nxt[x] = y
        first = (set(nxt) - set(nxt.values())).pop()
        order = [first]
        while order[-1] in nxt:
            order.append(nxt[order[-1]])
        pm = re.search(r"in (\w+) place", text)
        idx = ORDINAL.index(pm.group(1)) if pm and pm.group(1) in ORDINAL else 0
        return order[idx], "Linking the clues gives the finishing order " + " → ".join(order) + "."
    wm = re.search(r"letters ([A-Z](?:-[A-Z])+) can be rearranged to spell the name of an? (\w+)", text)
    if wm:
        letters = sorted(wm.group(1).replace("-", "").lower())
        for w in WORD_BANK.get(wm.group(2), []):
            if sorted(w) == letters:
                return w.capitalize(), f"The letters {wm.group(1)} rearrange to {w.upper()}."
    return None, None


def logic_judge(r):
    puzzle = r.p.get("puzzle_text", "")
    answer = (r.p.get("user_answer") or r.rest).strip()
    right, why = solve_puzzle(puzzle)
    if right is None:
        return "CORRECT: no\nEXPLANATION: I could not work out a unique answer for this puzzle, so it cannot be marked correct."
    ok = _norm(right) in _norm(answer).split() or _norm(right) == _norm(answer)
    return f"CORRECT: {'yes' if ok else 'no'}\nANSWER: {right}\nEXPLANATION: {why}"


def logic_booster(r):
    if r.p.get("puzzle_mode") == "grade" or r.cmd == "/judge":
        return logic_judge(r)
    return logic_new(r)


# ----------------------------------------------------------------------------- conversation tools

def chat(r):
    msg = r.message()
    low = msg.lower().strip()
    if r.p.get("images") or "[media]" in r.keyword:
        try:
            n = len(json.loads(r.p.get("images") or "[]")) or 1
        except ValueError:
            n = 1
        note = (f"I received {n} attachment{'s' if n != 1 else ''}, but I can't open files here. "
                f"Tell me what it shows and I'll help with that.")
        if not msg or msg.startswith(("📷", "📎")):
            return {"reply": note, "talk": True}
        return {"reply": note + "\n\n" + topic_markdown(_clean(msg) or "your question", msg), "talk": True}
    if re.fullmatch(r"(hi|hello|hey|namaste|good (morning|afternoon|evening))[!. ]*", low):
        return {"reply": "Good to see you! Ask me about any topic, or give me a problem to solve.", "talk": True}
    if re.fullmatch(r"(thanks|thank you|thx|ok thanks)[!. ]*", low):
        return {"reply": "You're welcome! Anything else you'd like to learn about?", "talk": True}
    expr = re.sub(r"(?i)^(what is|calculate|compute|solve)\s+", "", low).rstrip("?= ")
    if re.fullmatch(r"[\d\s.+\-*/()%^x×÷]+", expr) and re.search(r"\d\s*[-+*/x×÷^%]\s*\d", expr):
        value = _arith(expr)
        if value is not None:
            return {"reply": f"**{expr} = {value}**\n\nWork it out in order: brackets first, then × and ÷, then + and −.",
                    "talk": True}
    topic = _question_topic(msg) or r.p.get("topic") or "your question"
    md = topic_markdown(topic, msg)
    if r.p.get("conversation_summary"):
        md += f"\n\n*(Continuing our conversation: {_clean(r.p['conversation_summary'], 120)})*"
    return {"reply": md, "talk": True, "image_decision": {"image_query": topic}}


def _question_topic(msg):
    t = re.sub(r"(?i)^(please|and|so|but|also)\s+", "", msg.strip())
    t = re.sub(r"(?i)^((what|who|why|how|when|where|which)\s+(is|are|was|were|do|does|did|can|to|about)?"
               r"|explain|describe|define|tell me about|teach me|what about)\s*(a|an|the)?\s+", "", t)
    t = re.sub(r"(?i)\s+(work|works|happen|happens|function|functions|mean|means)\s*\??$", "", t)
    return _clean(t)


def _arith(expr):
    e = expr.replace("x", "*").replace("×", "*").replace("÷", "/").replace("^", "**")
    # Only one power, with a small exponent, so no input can keep the server busy.
    if len(e) > 60 or e.count("**") > 1 or re.search(r"\*\*\s*\(|\*\*\s*\d{3,}", e):
        return None
    try:
        v = eval(compile(e, "<arith>", "eval"), {"__builtins__": {}}, {})
    except Exception:
        return None
    return int(v) if isinstance(v, float) and v.is_integer() else round(v, 6) if isinstance(v, float) else v


def memory_digest(r):
    users = re.findall(r"(?m)^(?:\[user\]|U:)\s*(.+)$", r.keyword)
    prev = re.search(r"Previous memory:\s*(.+)", r.keyword)
    topics = [t for t in (_question_topic(u) for u in users[-4:]) if t]
    text = ("The learner has been asking about " + ("; ".join(topics) if topics else "general topics")
            + ". Latest request: " + _clean(users[-1] if users else "none", 120) + ". ")
    if prev:
        text += "Earlier context: " + _clean(prev.group(1), 160) + ". "
    text += "Keep answers clear, use examples, and follow up on open questions."
    return text


def debate(r):
    topic = r.topic("the motion")
    side = (r.p.get("side") or "For").strip() or "For"
    ai_side = "against" if side.lower().startswith("for") else "for"
    if r.cmd == "/open" or r.stage == "START":
        md = (f"## Debate: {topic}\n\nYou argue **{side.lower()}** the motion; I will argue **{ai_side}** it.\n\n"
              f"My opening points:\n"
              f"- The case {ai_side} \"{topic}\" rests on its real-world consequences for people affected.\n"
              f"- Evidence from practice matters more than intentions when judging {topic}.\n"
              f"- Any policy on {topic} must be fair, affordable and workable over time.\n\n"
              f"Your turn: give your first argument with a reason and an example.")
        return {"reply": md, "talk": True}
    msg = r.message()
    own = {w.lower() for w in _words(topic)}
    kw = [w for w in _keywords(msg, 8) if w.lower() not in own][:3]
    focus = " and ".join(kw[:2]) if kw else topic
    has_reason = re.search(r"\b(because|therefore|since|evidence|for example|for instance)\b", msg, re.I)
    md = (f"You raised **{', '.join(kw) if kw else 'a point'}**. "
          + ("You backed it with reasoning — good. " if has_reason else "You stated it, but gave no reason or evidence yet. ")
          + f"Here is my rebuttal, arguing {ai_side} the motion:\n\n"
          f"- The point about {focus} ignores the people who bear its costs under \"{topic}\".\n"
          f"- Even if {focus} helps in some cases, the evidence across most cases points the other way.\n"
          f"- A better answer to {topic} exists that avoids the weakness in your argument about {focus}.\n\n"
          f"Answer at least one of my points directly in your next round.")
    return {"reply": md, "talk": True}


def debate_section(r):
    topic = _clean(r.p.get("topic")) or "the motion"
    section = (r.p.get("section") or "Analysis").lower()
    conv = r.p.get("conversation", "")
    users = re.findall(r"(?m)^User:\s*(.+)$", conv)
    words = [len(_words(u)) for u in users]
    reasons = sum(1 for u in users if re.search(r"\b(because|therefore|since|evidence|for example)\b", u, re.I))
    avg = round(sum(words) / len(words)) if words else 0
    if section.startswith("tip"):
        return (f"## Tips for \"{topic}\"\n\n- Open each argument with a one-line claim, then one reason and one example.\n"
                f"- Quote your opponent's point before you rebut it.\n"
                f"- {'Keep your rounds this detailed' if avg >= 25 else 'Write fuller rounds — aim for 25+ words'} (your average: {avg} words).\n"
                f"- Use signal words such as *because* and *therefore* — you used them in {reasons} of {len(users)} rounds.")
    if section.startswith("feed"):
        score = min(100, 40 + avg + 10 * reasons)
        return (f"## Feedback\n\n**Rounds argued:** {len(users)}  \n**Estimated strength:** {score}/100\n\n"
                f"- {'Strong use of reasoning.' if reasons else 'Add reasons and evidence to each claim.'}\n"
                f"- {'Good depth per round.' if avg >= 25 else 'Rounds were short; develop each point further.'}\n"
                f"- Next time, answer your opponent's strongest point first.")
    points = _keywords(" ".join(users), 5)
    return (f"## Analysis of \"{topic}\"\n\nYou argued {len(users)} round{'s' if len(users) != 1 else ''}, "
            f"averaging {avg} words.\n\n**Main themes you used:** {', '.join(points) if points else 'none yet'}.\n\n"
            f"**Reasoning:** {reasons} round{'s' if reasons != 1 else ''} gave an explicit reason or example.")


def confidence(r):
    topic = r.topic("general confidence")
    msg = r.message() if r.stage != "START" else ""
    rate = re.search(r"\b([1-9]|10)\s*(/\s*10|out of 10)\b", msg)
    pos = int(rate.group(1)) if rate else (4 if r.cmd in ("/ladder", "/coach") else 5)
    ladder = (f"STEPS: Notice one moment of {topic} -> Practise it alone -> Try it with one friend -> "
              f"Try it in a small group -> Do it in a real situation\n"
              f"TASKS: Write down what worries you about {topic}; Practise for five minutes in front of a mirror; "
              f"Ask one person for feedback this week\n"
              f"SCALES: positive={pos}, calm={max(1, min(10, pos + 1))}")
    if r.cmd == "/ladder" or r.p.get("ladder_mode") == "1":
        body = f"## Your confidence ladder for {topic}\n\nClimb one rung at a time — each step is a little braver than the last.\n\n{ladder}"
    elif msg:
        body = (f"Thank you for sharing that. {('You rated yourself ' + str(pos) + '/10. ') if rate else ''}"
                f"Every small attempt at {topic} counts.\n\n**Next small step:** pick the lowest rung you haven't tried yet "
                f"and do it today, then tell me how it went.\n\n{ladder}")
    else:
        body = (f"## Building confidence in {topic}\n\nConfidence grows from small, repeated wins. "
                f"Here is a ladder to start with:\n\n{ladder}\n\nWhich rung feels doable today?")
    return {"reply": body, "talk": True}


def personality(r):
    m = re.search(r"\(focus:\s*([^)]+)\)", r.keyword)
    topic = r.topic("personality growth")
    topic = re.sub(r"\s*\(focus:.*$", "", topic)
    focus = (r.p.get("focus_area") or (m.group(1) if m else "") or topic).strip()
    if r.cmd == "/reflect" or r.stage == "PROGRESS_REVIEW":
        return {"reply": (f"## Progress review — {focus}\n\n- **What went well:** name one moment this week where you practised {focus}.\n"
                          f"- **What was hard:** note when {focus} slipped and what triggered it.\n"
                          f"- **Next week:** keep one habit, adjust one habit.\n\nShare your notes and I'll help you plan."),
                "talk": True}
    if r.stage == "START" or r.cmd == "/coach":
        return {"reply": (f"## Growing your {focus}\n\n**Goal:** {topic}\n\n"
                          f"1. **Daily:** spend five minutes practising {focus} in a real conversation.\n"
                          f"2. **Weekly:** reflect on one situation where {focus} made a difference.\n"
                          f"3. **Stretch:** try {focus} in a new setting once this week.\n\n"
                          f"What situation would you like to work on first?"), "talk": True}
    kw = _keywords(r.message(), 3)
    return {"reply": (f"That's a useful example{(' about ' + ', '.join(kw)) if kw else ''}. "
                      f"Ask yourself what you'd do differently next time to show more {focus}, "
                      f"and practise that one change in your next conversation."), "talk": True}


MOODS = [("anx|worr|nervous|panic|scared|fear", "anxious", "Try box breathing: in for 4, hold for 4, out for 4, hold for 4 — four rounds."),
         ("sad|down|low|cry|lonely|depress", "low", "Write down one small thing that went okay today, and reach out to one person you trust."),
         ("stress|pressure|overwhelm|exam|deadline", "stressed", "List your tasks, pick just one, and work on it for 15 minutes before a short break."),
         ("angry|mad|furious|annoy|irritat", "angry", "Step away for a few minutes and name what the anger is protecting."),
         ("tired|exhaust|sleep|drained", "tired", "Aim for a regular bedtime tonight and a short walk in daylight tomorrow."),
         ("happy|good|great|better|calm", "positive", "Notice what helped today, so you can repeat it.")]


# The setup step's quick-start exercises (wellness_exercise), each guided one step at a time.
EXERCISES = {"breathing": ["Breathe in through your nose for a count of 4", "Hold gently for 4",
                           "Breathe out slowly for 4", "Hold for 4, then repeat for four rounds"],
             "grounding": ["Name 5 things you can see", "Notice 4 things you can feel", "Listen for 3 sounds",
                           "Find 2 things you can smell", "Name 1 thing you can taste"],
             "reframe": ["Write the thought down exactly as it sounds", "Ask what evidence supports it and what doesn't",
                         "Say what you would tell a friend who had this thought", "Write a kinder, more balanced version"],
             "gratitude": ["Think of one small thing that went right today", "Name a second one, however small",
                           "Add a third, and notice what helped each happen"]}


def wellness(r):
    msg = r.message() if r.stage != "START" else ""
    steps = EXERCISES.get(r.p.get("wellness_exercise", "").lower()) if r.stage == "START" else None
    if steps:
        mood = r.num("mood", 3, 1, 5)
        lead = (f"You rated your mood {mood}/5 — thank you for checking in. " if mood <= 2 else
                f"You rated your mood {mood}/5. ")
        return {"reply": lead + "Let's take this slowly, together:\n\n"
                         + "\n".join(f"{i}. {t}." for i, t in enumerate(steps, 1))
                         + "\n\nTake your time, then tell me how you feel now.", "talk": True}
    if not msg or r.cmd == "/listen" and not r.rest:
        return {"reply": "I'm glad you're here. This is a calm space to talk about whatever is on your mind. "
                         "How are you feeling right now, in a word or two?", "talk": True}
    for pat, mood, tip in MOODS:
        if re.search(pat, msg, re.I):
            break
    else:
        mood, tip = "", "Try the 5-4-3-2-1 grounding exercise: name 5 things you see, 4 you hear, 3 you feel, 2 you smell, 1 you taste."
    lead = f"It sounds like you're feeling {mood}." if mood else "Thank you for telling me that."
    return {"reply": (f"{lead} What you're feeling makes sense, and you don't have to handle it alone.\n\n"
                      f"**Something to try:** {tip}\n\nWould you like to tell me more about what's been happening? "
                      f"If you ever feel unsafe, please contact someone you trust or a local helpline right away."),
            "talk": True}


def be_my(r):
    m = re.match(r"/role\s+(.+?)(?:\s+Reply to:\s*(.*))?$", r.keyword, re.S)
    role = _clean(r.p.get("topic") or (m.group(1) if m else "") or "your guide")
    if r.cmd == "/debrief":
        turns = re.findall(r"(?m)^user:\s*(.+)$", r.keyword)
        kw = _keywords(" ".join(turns), 6)
        return (f"## Session with {role}\n\n- **Your messages:** {len(turns)}\n"
                f"- **Topics you raised:** {', '.join(kw) if kw else 'general conversation'}\n"
                f"- **Takeaway:** you practised talking with {role} and explored the questions that matter to you.\n\n"
                f"**Next time:** prepare one deeper question for {role} before you start.")
    said = (m.group(2) if m and m.group(2) else "") or (r.message() if not r.keyword.startswith("/role") else "")
    if not said:
        return {"reply": f"*{_cap(role)} looks up with a welcoming smile.* Come in, sit down. "
                         f"Tell me — what brings you to me today?", "talk": True}
    own = {w.lower() for w in _words(role)}
    kw = [w for w in _keywords(said, 6) if w.lower() not in own][:2]
    about = " and ".join(kw) if kw else "that"
    return {"reply": (f"*{_cap(role)} thinks for a moment.* \"{_clean(said, 160)}\" — a good question. "
                      f"In my own life, {about} taught me that the answer starts with curiosity and patience. "
                      f"What made you curious about {about}?"),
            "talk": True}


def goal(r):
    if r.cmd == "/questions":
        g = _clean(r.p.get("topic")) or "your goal"
        qs = [{"question": f"Have you set a deadline for: {g}?", "answerType": "YES_NO", "options": []},
              {"question": "How much time can you give this each day?", "answerType": "MCQ",
               "options": ["15 minutes", "30 minutes", "1 hour", "2+ hours"]},
              {"question": f"Have you tried working towards {g} before?", "answerType": "YES_NO", "options": []},
              {"question": "Would a weekly check-in help you stay on track?", "answerType": "YES_NO", "options": []}]
        steps = re.findall(r"(?m)^\s*(?:\d+[.)]|-)\s+\*{0,2}([^*\n]{8,60})", r.p.get("draft", ""))
        if steps:
            qs.append({"question": f"Can you start with \"{_clean(steps[0], 60)}\" this week?", "answerType": "YES_NO", "options": []})
        return json.dumps({"questions": qs}, ensure_ascii=False)
    g = _clean(_first_line(r.rest)) or r.topic("your goal")
    sugg = re.search(r"User suggestions:\s*(.+)", r.keyword)
    answers = re.findall(r"(?m)^(.+?)\s*[:\-–]\s*(yes|no)\s*$", r.keyword, re.I)
    lines = [f"# {_cap(g)}", "", "## Milestones",
             f"1. **Week 1 — Define:** write what \"{g}\" looks like when done, and how you'll measure it.",
             f"2. **Weeks 2–3 — Build:** work on {g} in short daily sessions and track each one.",
             f"3. **Week 4 — Review:** check progress, fix what's not working, set the next target.", "",
             "## Daily actions", f"- Spend focused time on {g} at the same time each day.",
             "- Record what you did in one line.", "- Remove one distraction before you start.", ""]
    if sugg:
        lines += ["## Your suggestions, built in", f"- {_clean(sugg.group(1), 200)}", ""]
    if answers:
        lines += ["## Based on your answers"] + [f"- {_clean(q, 100)}: **{a.lower()}** — "
                                                 + ("keep it up." if a.lower() == "yes" else "plan a small first step for this.")
                                                 for q, a in answers] + [""]
    lines += ["## Checklist", f"- [ ] Write down what \"{g}\" means when it is done", "- [ ] Schedule the first daily session",
              "- [ ] Track every session for two weeks", "- [ ] Hold the week-4 review"]
    return "\n".join(lines)


def researcher(r):
    topic = _clean(re.sub(r"(?i)\b(Question|Field|Depth):.*$", "", r.rest)) or r.topic("the research topic")
    depth = r.p.get("research_depth") or ("Deep" if r.cmd == "/research" else "Survey")
    q = urllib.parse.quote_plus(topic)
    links = [f"- Google Scholar search: [{topic}](https://scholar.google.com/scholar?q={q})",
             f"- Semantic Scholar search: [{topic}](https://www.semanticscholar.org/search?q={q})",
             f"- Wikipedia overview: [{topic}](https://en.wikipedia.org/wiki/Special:Search?search={q})"]
    if r.cmd == "/sources":
        return "## Sources & References\n\n" + "\n".join(links)
    if r.cmd == "/deepdive":
        angle = _clean(r.rest) or topic
        return (f"## Deep dive: {angle}\n\n{topic_markdown(angle).split(chr(10), 2)[2]}\n\n## Sources & References\n"
                + "\n".join(links))
    if r.stage not in ("START", "") and r.cmd not in ("/survey", "/research"):
        msg = r.message()
        return {"reply": f"## Follow-up: {_clean(msg, 80)}\n\n" + topic_markdown(_clean(msg) or topic, msg).split("\n", 2)[2],
                "talk": True}
    fs = facets(topic)
    field = r.p.get("research_field", "")
    question = r.p.get("research_question", "")
    md = [f"# Research brief: {topic}", "", "## Overview",
          f"This brief maps {topic}" + (f" within {field}" if field else "") + ": " + fs[0][1] + ".", "",
          "## Research question", question or f"What is currently known about {topic}, and where are the gaps?", "",
          "## Key findings"] + [f"- **{n}:** {d}." for n, d in fs[1:5]] + ["",
          "## Research angles"] + [f"- {n} of {topic}" for n, _ in (fs[5], fs[6], fs[7])] + [""]
    if "survey" not in depth.lower():
        md += ["## Methods to consider", f"- Literature review of recent studies on {topic}",
               f"- Case comparison of {fs[3][0].lower()} within {topic}", "- Small survey or experiment to test one claim", "",
               "## Gaps and open questions", f"- Where do sources disagree about {fs[2][0].lower()}?",
               f"- Which {fs[5][0].lower()} lack evidence?", ""]
    md += ["## Summary", f"{_cap(topic)} is best approached through {fs[1][0].lower()} and {fs[2][0].lower()} first, "
                         f"then the angles above.", "", "## Sources & References"] + links + ["", f"*Depth: {depth}*"]
    return {"reply": "\n".join(md), "talk": True}


def supervisor(r):
    task = r.topic("your task")
    sub = r.message() if r.cmd != "/start" else r.p.get("draft", "").strip()
    if not sub:
        return {"reply": (f"## Supervisor review — {task}\n\nPaste your submission (draft, plan or answer) and I'll review it"
                          + (f" against this rubric: {r.p['rubric']}" if r.p.get("rubric") else "")
                          + ". I'll point out strengths, issues and next steps."), "talk": True}
    words = _words(sub)
    sents = [s for s in re.split(r"[.!?]+", sub) if s.strip()]
    avg = len(words) / max(1, len(sents))
    rubric = [x.strip() for x in re.split(r"[,;\n]", r.p.get("rubric", "")) if x.strip()]
    covered = [x for x in rubric if any(w.lower() in sub.lower() for w in _keywords(x, 3) or _words(x))]
    share = len(covered) / len(rubric) if rubric else 0.5
    score = min(10, 2 + min(3, len(words) // 80) + (1 if 8 <= avg <= 25 else 0) + round(4 * share))
    md = [f"## Supervisor review — {task}", "", "## Strengths",
          f"- You submitted {len(words)} words across {len(sents)} sentence{'s' if len(sents) != 1 else ''}."]
    if 8 <= avg <= 25:
        md.append(f"- Sentences are a readable length (about {avg:.0f} words each).")
    md += [f"- Covers rubric point: {c}" for c in covered] + ["", "## Areas to improve"]
    if len(words) < 120:
        md.append("- The submission is short; develop each point with evidence or an example.")
    if avg > 25:
        md.append("- Several sentences are long; split them for clarity.")
    md += [f"- Missing rubric point: {x}" for x in rubric if x not in covered]
    if md[-1] == "## Areas to improve":
        md.append("- Tighten the conclusion so it restates your main point.")
    md += ["", "## Next steps", f"- Revise the weakest section of \"{task}\" and resubmit.", "", f"**Score:** {score}/10"]
    return {"reply": "\n".join(md), "talk": True}


def _clock(minutes):
    minutes %= 24 * 60
    return f"{minutes // 60:02d}:{minutes % 60:02d}"


def _minutes(h, mm, half):
    h = int(h) % 24
    if half:
        h = h % 12 + (12 if half.lower() == "pm" else 0)
    return h * 60 + int(mm or 0)


def _parse_clock(text, default):
    """The first "7:15", "7 am" or "19:00" in the text, as minutes after midnight."""
    for m in re.finditer(r"\b(\d{1,2})(?::(\d{2}))?\s*(am|pm)?\b", text or "", re.I):
        if m.group(2) or m.group(3):
            return _minutes(m.group(1), m.group(2), m.group(3))
    return default


def _parse_span(text, default):
    """A "9-3", "9am to 3pm" or "09:00–15:00" range; a bare end hour before the start is taken as pm."""
    m = re.search(r"(\d{1,2})(?::(\d{2}))?\s*(am|pm)?\s*(?:-|–|to)\s*(\d{1,2})(?::(\d{2}))?\s*(am|pm)?", text or "", re.I)
    if not m:
        return default
    a, b = _minutes(*m.group(1, 2, 3)), _minutes(*m.group(4, 5, 6))
    return a, (b + 12 * 60 if b <= a and not m.group(6) else b)


def _list(text):
    return [c for c in (_clean(x, 60) for x in re.split(r"[,;\n]", text or "")) if c]


def habit(r):
    topic = r.topic("a healthy routine")
    start = r.stage == "START"
    # The launch form sends wake_time, sleep_time and habit_goals; a later turn may name a new wake time.
    wake = _parse_clock(r.p.get("wake_time", "") if start else r.message(), 6 * 60 + 30)
    sleep = _parse_clock(r.p.get("sleep_time", "") if start else "", None)
    goals = (_list(r.p.get("habit_goals", "")) if start else []) or [topic]
    wind = (sleep - 30 - wake) % (24 * 60) if sleep is not None else 0
    plan = [(0, "Wake up and drink a glass of water"), (15, "Stretch or light exercise"),
            (60, f"Focused block: {goals[0]}"), (6 * 60, "Short walk after lunch"),
            (10 * 60, f"Second practice block: {goals[1 % len(goals)]}"), (14 * 60, "Review today and plan tomorrow"),
            (wind if 14 * 60 < wind < 20 * 60 else 15 * 60 + 30, "Screens off, wind down for sleep")]
    entries = "\n".join(f"{_clock(wake + off)} | {label}" for off, label in plan)
    return {"reply": (f"## Habit plan: {topic}\n\nA daily rhythm built around your wake-up time of {_clock(wake)}. "
                      f"Tell me a different wake-up time and I'll shift the plan.\n\n[HABIT_ENTRIES]\n{entries}\n[/HABIT_ENTRIES]"),
            "talk": True}


def scheduler(r):
    topic = r.topic("your week")
    items = [x.strip() for x in re.split(r",|;|\band\b|\n", r.message() if r.stage != "START" else topic) if x.strip()] or [topic]
    # The wizard sends wake_time, sleep_time, classes, study_hours (the study blocks' label) and deadlines.
    wake = _parse_clock(r.p.get("wake_time", ""), 7 * 60)
    sleep = _parse_clock(r.p.get("sleep_time", ""), 23 * 60)
    classes = _clean(r.p.get("classes", ""), 60)
    c_start, c_end = _parse_span(classes, (9 * 60, 15 * 60))
    label = _clean(r.p.get("study_hours", ""), 40) or "Study"
    study = max(wake + 60, c_end + 120) if classes else wake + 60
    days = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"]
    md = [f"## Weekly schedule: {_clean(topic, 60)}", "",
          f"Each day runs from **{_clock(wake)}** (wake up) to **{_clock(sleep)}** (sleep).", ""]
    for k, d in enumerate(days):
        a = items[k % len(items)]
        b = items[(k + 1) % len(items)]
        blocks = [f"{_clock(c_start)}–{_clock(c_end)} {classes}"] if classes and k < 5 else []
        if d == "Sunday":
            blocks.append(f"{_clock(wake + 120)}–{_clock(wake + 180)} {label}: review the week; light day, rest")
        else:
            at = study if k < 5 else wake + 60
            blocks += [f"{_clock(at)}–{_clock(at + 90)} {label}: {a}",
                       f"{_clock(at + 105)}–{_clock(at + 150)} {label}: {b if b != a else 'review'}"]
        md.append(f"- **{d}:** " + "; ".join(blocks + [f"{_clock(sleep - 30)} wind down"]))
    deadlines = _list(r.p.get("deadlines", ""))
    if deadlines:
        md += ["", "### Deadlines and fixed events"] + [f"- {x}: add an extra {label.lower()} block on the two days before it."
                                                        for x in deadlines]
    md += ["", "Tell me any other fixed commitments and I'll fit the plan around them."]
    return {"reply": "\n".join(md), "talk": True}


def teachers(r):
    subj = r.p.get("subject", "").strip() or "the subject"
    cls = r.p.get("class_year", "").strip()
    board = r.p.get("board", "").strip()
    focus = _clean(r.p.get("focus")) or _clean(r.p.get("topic")) or subj
    meta = ", ".join(x for x in (subj, cls, board) if x)
    mode = {"/unit": "unit_plan", "/lesson": "lesson_plan", "/worksheet": "worksheet",
            "/testpaper": "test_paper"}.get(r.cmd, r.p.get("teachers_mode") or "demo_lesson")
    fs = facets(focus)
    if mode == "unit_plan":
        return "\n".join([f"# Unit plan: {focus}", f"*{meta}*", "", "## Learning objectives"]
                         + [f"- Explain {d}" for _, d in fs[:3]] + ["", "## Weekly sequence"]
                         + [f"- **Week {k + 1}:** {n} — {d}" for k, (n, d) in enumerate(fs[:4])]
                         + ["", "## Assessment", f"- Quiz on key terms of {focus}", f"- Project: {fs[5][1]}"])
    if mode == "lesson_plan":
        return "\n".join([f"# Lesson plan: {focus}", f"*{meta} · 40 minutes*", "", "## Objective",
                          f"Students can explain {fs[0][1]}.", "", "## Flow",
                          f"- **Warm-up (5 min):** quick question on what students already know about {focus}",
                          f"- **Teach (15 min):** {fs[1][0]} and {fs[2][0]} with examples",
                          f"- **Practice (15 min):** pairs solve two problems on {focus}",
                          "- **Exit ticket (5 min):** one-sentence summary from each student", "",
                          "## Materials", "- Board, worksheet, one real-life example"]
                         + ([f"", "## Builds on unit plan", _clean(r.p['unit_plan'], 200)] if r.p.get("unit_plan") else []))
    if mode in ("worksheet", "test_paper"):
        rng = _rng(focus, mode)
        qs = [_question(k, n, str(n + 1), m, focus, fs, rng) for n, (k, m) in
              enumerate(zip(["MCQ", "FILL_BLANK", "TRUE_FALSE", "SHORT", "LONG"], [1, 1, 1, 3, 5]))]
        title = "Worksheet" if mode == "worksheet" else "Test paper"
        out = [f"# {title}: {focus}", f"*{meta}*" + (f" · Total marks: {sum(q['maxScore'] for q in qs)}" if mode == "test_paper" else ""), "",
               "## Questions"]
        for n, q in enumerate(qs, 1):
            out.append(f"{n}. {q['prompt']}" + (f" ({q['maxScore']} mark{'s' if q['maxScore'] > 1 else ''})" if mode == "test_paper" else ""))
            out += [f"   - ({chr(97 + k)}) {o}" for k, o in enumerate(q.get("options") or [])]
        out += ["", "## Answer key"]
        for n, q in enumerate(qs, 1):
            ans = (q["options"][q["correctOptionIndex"]] if "correctOptionIndex" in q else
                   q["fillBlanks"][0]["correctAnswer"] if q.get("fillBlanks") else q.get("modelAnswer"))
            out.append(f"{n}. {ans}")
        return "\n".join(out)
    # demo lesson (chat session)
    msg = r.message() if r.stage != "START" else ""
    if msg and not msg.startswith("/"):
        return {"reply": f"Good question, class. {topic_markdown(_clean(msg) or focus, msg).split(chr(10), 2)[2]}", "talk": True}
    return {"reply": (f"## Demo lesson: {focus}\n*{meta}*\n\nGood morning, class! Today we learn about **{focus}**.\n\n"
                      f"- First, {fs[0][1]}.\n- Then, {fs[1][1]}.\n- Finally, we practise with an example.\n\n"
                      f"Who can tell me one thing they already know about {focus}?"), "talk": True}


INTERVIEW_QS = {
    "technical": ["Walk me through the core technical skills a {role} uses every day.",
                  "Describe a difficult technical problem you solved. What was your approach?",
                  "How do you test or check the quality of your work as a {role}?",
                  "Explain a concept from your field to someone without that background.",
                  "How would you handle a deadline when a key tool or system fails?"],
    "hr": ["Tell me about yourself and why you want to work as a {role}.",
           "What are your greatest strengths for this {role} position?",
           "Describe a time you disagreed with a teammate. How did you resolve it?",
           "Where do you see yourself in three years?",
           "Why should we hire you as our {role}?"],
}
INTERVIEW_QS["behavioral"] = INTERVIEW_QS["hr"][2:] + ["Tell me about a mistake you made and what you learned.",
                                                       "Describe a time you led others without formal authority."]
INTERVIEW_QS["mixed"] = [q for pair in zip(INTERVIEW_QS["hr"], INTERVIEW_QS["technical"]) for q in pair]


def career_interview(r):
    role = _clean(r.p.get("role") or r.p.get("topic") or r.rest) or "this role"
    name = r.p.get("candidate_name", "").strip()
    kind = (r.p.get("interview_type") or "mixed").strip().lower()
    bank = INTERVIEW_QS.get(kind.split()[0] if kind else "mixed", INTERVIEW_QS["mixed"])
    if r.stage == "INTERVIEW_COMPLETE":
        return interview_feedback(r, role, name)
    if not name:
        return {"reply": f"Welcome to your mock interview for the **{role}** position. Before we begin, what is your name?",
                "talk": True}
    n = r.num("interview_q", 1, 1, 10)
    q = bank[(n - 1) % len(bank)].format(role=role)
    if n == 1:
        ack = f"Nice to meet you, {name}. Let's begin. "
    else:
        ack = ("Thank you — that was a detailed answer. " if len(_words(r.message())) >= 40 else
               "Thank you. Next time, add a concrete example to your answer. ")
    return {"reply": f"{ack}**Question {n} of 10:** {q}", "talk": True}


def interview_feedback(r, role, name):
    answers = [a for a in re.findall(r"(?m)^U:\s*(.+)$", r.keyword) if len(_words(a)) > 2] or [r.message()]
    words = [len(_words(a)) for a in answers]
    avg = sum(words) / len(words) if words else 0
    hedges = sum(len(re.findall(r"\b(maybe|i think|not sure|kind of|sort of|i guess)\b", a, re.I)) for a in answers)
    examples = sum(1 for a in answers if re.search(r"\b(for example|when i|project|result|\d+%?)\b", a, re.I))
    role_hits = sum(1 for a in answers for w in _keywords(role, 4) if w.lower() in a.lower())
    clarity = max(30, min(95, int(45 + min(avg, 60) * 0.6)))
    confidence = max(30, min(95, 80 - 8 * hedges + (5 if avg > 25 else 0)))
    technical = max(30, min(95, 45 + 8 * examples + 5 * role_hits))
    communication = max(30, min(95, int((clarity + confidence) / 2)))
    who = name or "The candidate"
    answered = r.num("interview_q", len(answers), 1, 10)
    return (f"# Interview feedback — {role}\n\n| Area | Score |\n|---|---|\n| Clarity | {clarity}% |\n"
            f"| Confidence | {confidence}% |\n| Technical depth | {technical}% |\n| Communication | {communication}% |\n\n"
            f"## Overall impression\n{who} answered {answered} question{'s' if answered != 1 else ''} "
            f"with about {avg:.0f} words per answer. "
            + ("Answers used concrete examples, which made them convincing. " if examples else
               "Answers would be stronger with concrete examples and results. ")
            + ("Phrases like \"maybe\" or \"I think\" softened the message." if hedges else "The tone was direct and confident.")
            + "\n\n## Strengths\n- Completed the full interview\n"
            + ("- Used examples from experience\n" if examples else "- Stayed on topic\n")
            + "\n## Improve next time\n- Use the STAR method: situation, task, action, result\n"
            + ("- Replace hedging words with direct statements\n" if hedges else "- Quantify results where you can\n"))


def career_launch(r):
    mode = r.p.get("career_mode", "")
    resume = r.p.get("resume_summary") or r.rest
    role = _clean(r.p.get("role") or r.p.get("topic")) or "the target role"
    fields = dict((k.strip().lower(), v.strip()) for k, v in re.findall(r"(?m)^([A-Za-z ]{3,30}):\s*(.+)$", resume))
    if mode == "resume_polish" or r.cmd == "/polish":
        def bullets(v):
            return "\n".join(f"- {_cap(x.strip())}" for x in re.split(r"[;\n]|\s•\s", v) if x.strip())
        skills = sorted({x.strip() for x in re.split(r"[;,]", fields.get("skills", "")) if x.strip()}, key=str.lower)
        years = fields.get("years of experience", "")
        out = ["## SUMMARY",
               f"{_cap(role)} candidate" + (f" with {years} year{'' if years == '1' else 's'} of experience" if years else "")
               + (f", skilled in {', '.join(skills[:4])}" if skills else "")
               + ". " + (_cap(fields.get("professional summary", "")).rstrip(".") + "." if fields.get("professional summary") else
                         f"Focused on delivering reliable results as a {role}.")]
        for key, head in (("skills", "SKILLS"), ("work experience", "WORK EXPERIENCE"), ("projects", "PROJECTS"),
                          ("education", "EDUCATION"), ("certifications", "CERTIFICATIONS")):
            if fields.get(key):
                out += ["", f"## {head}", "\n".join(f"- {s}" for s in skills) if key == "skills" else bullets(fields[key])]
        return "\n".join(out)
    words = {w.lower() for w in _words(resume)}
    wanted = _keywords(role, 5) + ["communication", "teamwork", "results"]
    missing = [w for w in wanted if w.lower() not in words]
    sections = [s for s in ("experience", "education", "skills", "projects") if s not in words]
    score = max(20, 100 - 12 * len(missing) - 8 * len(sections))
    return (f"## ATS review for {role}\n\n**Estimated match:** {score}%\n\n### Found\n"
            + "\n".join(f"- {w}" for w in wanted if w not in missing) + "\n\n### Missing keywords\n"
            + ("\n".join(f"- {w}" for w in missing) or "- None") + "\n\n### Structure\n"
            + ("\n".join(f"- Add a clear **{s.capitalize()}** section" for s in sections) or "- All key sections present")
            + "\n\n### Suggestions\n- Start bullets with strong verbs (led, built, improved)\n- Add numbers to results")


def stagepro(r):
    scenario = r.p.get("scenario") or "Viva"
    role = r.p.get("ai_role") or "Examiner"
    quoted = re.search(r'"([^"]+)"', r.keyword)
    topic = _clean(r.p.get("topic")) or (quoted.group(1) if quoted else "") or "the selected topic"
    if r.cmd == "/stage_feedback" or r.stage == "STAGE_COMPLETE":
        turns = re.findall(r"(?m)^STUDENT:\s*(.+)$", r.keyword)
        words = [len(_words(t)) for t in turns]
        avg = sum(words) / len(words) if words else 0
        hits = sum(1 for t in turns for w in _keywords(topic, 4) if w.lower() in t.lower())
        hedge = sum(1 for t in turns if "?" in t or re.search(r"\b(um|uh|maybe|not sure)\b", t, re.I))
        clarity = max(1, min(5, 1 + len(turns) // 2 + (1 if avg >= 15 else 0)))
        conf = max(1, min(5, 2 + (1 if avg >= 20 else 0) + (1 if len(turns) >= 3 else 0) - (1 if hedge >= 2 else 0)))
        content = max(1, min(5, 1 + min(hits, 2) + (1 if avg >= 18 else 0) + (1 if max(words or [0]) >= 35 else 0)))
        return (f"OVERALL: You completed a {scenario} on \"{topic}\" with {len(turns)} spoken turn{'s' if len(turns) != 1 else ''} "
                f"averaging {avg:.0f} words.\nCLARITY: {clarity}\nCONFIDENCE: {conf}\nCONTENT: {content}\n"
                f"STRENGTHS:\n- You kept going through the full round\n"
                + ("- You referred to the topic directly\n" if hits else "- You responded to each prompt\n")
                + "IMPROVE:\n" + ("- Give longer answers with one example each\n" if avg < 20 else "- Structure answers: point, reason, example\n")
                + ("- Cut filler words and rising questions\n" if hedge else "- Add a strong closing line\n")
                + f"TIP: Rehearse a 30-second opening on \"{topic}\" before your next run.")
    msg = r.message()
    if r.stage == "START" or r.keyword.startswith("/role") or not msg:
        audience = "audience" in role.lower() or "gd" in scenario.lower()
        return {"reply": (f"Welcome. As your {role.lower()} for this {scenario} on \"{topic}\", I'm ready to listen. "
                          + ("We're all settled in — " if audience else "")
                          + f"Please begin: give your opening on {topic} now."), "talk": True}
    own = {w.lower() for w in _words(topic)}
    kw = [w.lower() for w in _keywords(msg, 6) if w.lower() not in own][:2]
    probe = (f"You mentioned {' '.join(kw)}. Why does that matter for {topic}?" if kw else
             f"Can you give one concrete example related to {topic}?")
    return {"reply": f"Noted. {probe}", "talk": True}


def write_check(r):
    draft = r.p.get("draft") or r.rest
    title = _clean(r.p.get("title") or r.p.get("topic")) or "your writing"
    task = (r.p.get("task_type") or "essay").lower()
    if r.stage != "START" and r.cmd != "/review" and not r.p.get("draft"):
        draft = r.message()
    words = _words(draft)
    if not words:
        return {"reply": f"## Write&Check — {title}\n\nPaste your draft and I'll review it.", "talk": True}
    sents = [s.strip() for s in re.split(r"(?<=[.!?])\s+", draft.strip()) if s.strip()]
    paras = [p for p in re.split(r"\n\s*\n", draft.strip()) if p.strip()]
    avg = len(words) / max(1, len(sents))
    longest = max(sents, key=lambda s: len(_words(s)))
    counts = {}
    for w in words:
        lw = w.lower()
        if len(lw) > 3 and lw not in STOP:
            counts[lw] = counts.get(lw, 0) + 1
    repeats = [w for w, c in sorted(counts.items(), key=lambda x: -x[1]) if c >= 3][:4]
    fillers = sorted({w.lower() for w in words if w.lower() in ("very", "really", "basically", "actually", "just", "things", "stuff")})
    lower_starts = [s for s in sents if s[:1].islower()]
    issues = []
    if avg > 24:
        issues.append(f"Sentences average {avg:.0f} words; split long ones. Longest: \"{_clean(longest, 90)}…\"")
    if repeats:
        issues.append("Repeated words: " + ", ".join(repeats) + " — vary your vocabulary.")
    if fillers:
        issues.append("Filler words: " + ", ".join(fillers) + " — cut or replace them.")
    if lower_starts:
        issues.append(f"{len(lower_starts)} sentence(s) start with a lowercase letter.")
    if task == "essay" and len(paras) < 3:
        issues.append("An essay needs an introduction, body paragraphs and a conclusion — add paragraphs.")
    if task == "citation":
        style = (r.p.get("citation_style") or "APA").upper()
        pat = {"APA": r"\([A-Z][A-Za-z]+,? \d{4}\)", "MLA": r"\([A-Z][A-Za-z]+ \d+\)"}.get(style, r"\[\d+\]")
        if not re.search(pat, draft):
            issues.append(f"No {style}-style in-text citations found.")
    strengths = [f"{len(words)} words in {len(sents)} sentences and {len(paras)} paragraph{'s' if len(paras) != 1 else ''}."]
    if 10 <= avg <= 24:
        strengths.append("Sentence length is comfortable to read.")
    if not repeats:
        strengths.append("Good variety of vocabulary.")
    score = max(2, round(10 - 1.5 * len(issues)) + (1 if len(words) > 250 else 0))
    md = ([f"## Write&Check — {title}", f"*Task type: {task}*", "", "## Strengths"] + [f"- {s}" for s in strengths]
          + ["", "## Issues to fix"] + ([f"- {s}" for s in issues] or ["- No major issues found."])
          + ["", "## Suggestions", "- Read the draft aloud to catch awkward phrasing.",
             "- Make sure each paragraph opens with its main point.", "", f"**Score:** {min(10, score)}/10"])
    return {"reply": "\n".join(md), "talk": True}


# ----------------------------------------------------------------------------- coder

def _fence(lang):
    return {"c++": "cpp", "c#": "csharp", "javascript": "javascript"}.get(lang.lower(), lang.lower())


def _ident(text):
    w = [x.lower() for x in _keywords(text, 3)] or ["solve"]
    return "_".join(w)[:30]


def starter_code(lang, prompt):
    f = _ident(prompt)
    camel = re.sub(r"_(\w)", lambda m: m.group(1).upper(), f)
    lang = lang.lower()
    if lang in ("javascript", "js", "typescript"):
        return f"// {prompt}\nfunction {camel}(input) {{\n  // TODO: implement\n  return input;\n}}\n\nconsole.log({camel}(\"test\"));"
    if lang == "java":
        return (f"// {prompt}\npublic class Main {{\n    static String {camel}(String input) {{\n        // TODO: implement\n"
                f"        return input;\n    }}\n\n    public static void main(String[] args) {{\n"
                f"        System.out.println({camel}(\"test\"));\n    }}\n}}")
    if lang in ("c++", "cpp"):
        return (f"// {prompt}\n#include <iostream>\n#include <string>\n\nstd::string {f}(const std::string& input) {{\n"
                f"    // TODO: implement\n    return input;\n}}\n\nint main() {{\n    std::cout << {f}(\"test\") << std::endl;\n    return 0;\n}}")
    if lang == "c":
        return f"/* {prompt} */\n#include <stdio.h>\n\nint {f}(int n) {{\n    /* TODO: implement */\n    return n;\n}}\n\nint main(void) {{\n    printf(\"%d\\n\", {f}(1));\n    return 0;\n}}"
    if lang in ("c#", "csharp"):
        pas = camel[:1].upper() + camel[1:]
        return f"// {prompt}\nusing System;\n\nclass Program\n{{\n    static string {pas}(string input) => input; // TODO: implement\n\n    static void Main() => Console.WriteLine({pas}(\"test\"));\n}}"
    return f"# {prompt}\ndef {f}(data):\n    # TODO: implement\n    return data\n\n\nif __name__ == \"__main__\":\n    print({f}(\"test\"))"


def _code_facts(code, lang):
    lines = code.splitlines()
    funcs = re.findall(r"(?m)^\s*(?:def|function|func)\s+(\w+)|(?:\w[\w<>\[\]]*\s+)(\w+)\s*\([^;{)]*\)\s*\{", code)
    names = [a or b for a, b in funcs if (a or b) not in ("if", "for", "while", "switch", "main", "catch")]
    facts = {"lines": len(lines), "funcs": names, "loops": len(re.findall(r"\b(for|while)\b", code)),
             "ifs": len(re.findall(r"\bif\b", code)), "problems": []}
    for o, c in ("()", "[]", "{}"):
        if code.count(o) != code.count(c):
            facts["problems"].append(f"Unbalanced `{o}{c}`: {code.count(o)} opening vs {code.count(c)} closing.")
    if lang.lower().startswith("py"):
        for n, line in enumerate(lines, 1):
            if re.match(r"\s*(def|if|elif|else|for|while|class|try|except|with)\b[^:]*$", line) and not line.rstrip().endswith(":"):
                facts["problems"].append(f"Line {n}: missing `:` at the end of `{line.strip()}`.")
            if "\t" in line and "    " in line:
                facts["problems"].append(f"Line {n}: mixes tabs and spaces.")
    elif lang.lower() in ("java", "c", "c++", "cpp", "c#", "csharp", "javascript"):
        for n, line in enumerate(lines, 1):
            s = line.strip()
            if s and not s.endswith((";", "{", "}", ":", ",", "(", ")")) and not s.startswith(("//", "/*", "*", "#", "@")) \
                    and not re.match(r"(if|for|while|else|switch|try|catch|class|public|private|static)\b", s) \
                    and lang.lower() != "javascript":
                facts["problems"].append(f"Line {n}: statement may be missing `;` — `{s}`.")
    return facts


def coder(r):
    mode = r.p.get("coder_mode") or r.cmd.strip("/")
    lang = r.p.get("language") or "python"
    code = r.p.get("code", "")
    problem = r.p.get("problem") or r.topic("the problem")
    out = r.p.get("run_output", "")
    title = r.topic("the problem")
    if mode in ("generate", "scaffold") or not code.strip():
        return (f"## Starter code — {_clean(problem, 60)}\n\n```{_fence(lang)}\n{starter_code(lang, _clean(problem, 80))}\n```\n\n"
                f"Fill in the TODO, run it, and ask for a hint if you get stuck.")
    f = _code_facts(code, lang)
    err = re.search(r"(?im)^.*(error|exception)[^\n]*$", out)
    line = re.search(r"line (\d+)", out)
    if mode == "explain":
        return (f"## How this code works\n\n- **{f['lines']} lines** of {lang}.\n"
                + (f"- **Functions:** {', '.join(f['funcs'])}.\n" if f["funcs"] else "- No separate functions; the code runs top to bottom.\n")
                + f"- **Loops:** {f['loops']}, **conditions:** {f['ifs']}.\n\nThe code aims to solve: {_clean(problem, 150)}.")
    if mode in ("debug", "fix"):
        items = list(f["problems"])
        if err:
            items.insert(0, f"Run output reports: `{err.group(0).strip()}`" + (f" (line {line.group(1)})." if line else "."))
        md = f"## Debugging {title}\n\n" + ("\n".join(f"- {x}" for x in items) if items else
                                             "- No syntax problems found. Check the logic with a small test input.")
        if mode == "fix":
            fixed = "\n".join((l.rstrip() + ":" if lang.lower().startswith("py") and
                               re.match(r"\s*(def|if|elif|else|for|while|class|try|except|with)\b[^:]*$", l) else l)
                              + ")" * max(0, l.count("(") - l.count(")")) + "]" * max(0, l.count("[") - l.count("]"))
                              for l in code.splitlines())
            md += f"\n\n### Corrected code\n```{_fence(lang)}\n{fixed}\n```"
        return md
    if mode == "review":
        long_lines = [n for n, l in enumerate(code.splitlines(), 1) if len(l) > 100]
        comments = len(re.findall(r"(#|//|/\*)", code))
        return (f"## Code review — {title}\n\n"
                + "\n".join(f"- {x}" for x in f["problems"] + ([f"Lines longer than 100 characters: {long_lines[:5]}"] if long_lines else [])
                            + (["Add comments explaining the main steps."] if comments == 0 else ["Comments help readability — good."])
                            + (["Split the code into small functions."] if not f["funcs"] and f["lines"] > 15 else [])))
    if mode == "tests":
        fn = f["funcs"][0] if f["funcs"] else _ident(problem)
        if lang.lower().startswith("py"):
            test = f"from solution import {fn}\n\n\ndef test_{fn}_basic():\n    assert {fn}(...) == ...\n\n\ndef test_{fn}_edge_case():\n    assert {fn}(...) == ..."
        else:
            test = f"// Test cases for {fn}\n// 1. typical input\n// 2. empty input\n// 3. largest allowed input"
        return f"## Tests for {fn}\n\n```{_fence(lang)}\n{test}\n```\n\nReplace `...` with an input and its expected result."
    hint = (f["problems"][0] if f["problems"] else
            f"Break \"{_clean(problem, 80)}\" into input → processing → output, and test each part with a small example.")
    return f"**Hint:** {hint}"


# ----------------------------------------------------------------------------- recall guru & dashboard

def recall_guru(r):
    topic = _clean(r.p.get("topic") or r.rest) or "learning"
    if r.cmd == "/passage" or r.p.get("recall_guru_passage") == "true" or r.stage == "START":
        fs = facets(topic)
        short = "--short" in r.keyword
        parts = [f"{_cap(topic)} is a subject worth understanding well, because it explains {fs[0][1]}.",
                 f"To study it, a learner first meets {fs[1][1]}.",
                 f"Next come {fs[2][1]}, which give the topic its structure.",
                 f"Experts also describe {fs[3][1]}, so that examples can be compared and grouped.",
                 f"In daily life, people see {fs[5][1]}.",
                 f"Finally, it helps to know {fs[7][1]}, since clear thinking avoids confusion later."]
        if not short:
            parts.insert(4, f"Practice matters too: {fs[4][1]} turn ideas into skill.")
        return " ".join(parts)
    return {"reply": topic_markdown(topic, r.message()), "talk": True}


def dashboard(r):
    audience = (r.p.get("audience") or "student").lower()
    s = r.p.get("summary", "")
    avg = re.search(r"Average exam score:\s*(\d+)", s)
    strong = re.search(r"Strong areas:\s*(.+)", s)
    weak = re.search(r"Needs attention:\s*(.+)", s)
    tools = [(name.strip(), int(n)) for name, n in re.findall(r"(?m)^###\s*([^(:\n]+?)\s*[:(]\s*(\d+)", s)]
    used = [f"{n} ({c})" for n, c in tools if c > 0]
    who = {"parent": "your child", "teacher": "this student"}.get(audience, "you")
    md = [f"## Learning insights for {who}", ""]
    md.append(f"- **Average exam score:** {avg.group(1)}%" if avg else "- **Exams:** none taken yet")
    if used:
        md.append("- **Most active in:** " + ", ".join(used[:4]))
    if strong:
        md.append(f"- **Strengths:** {strong.group(1).strip()}")
    if weak:
        md.append(f"- **Needs attention:** {weak.group(1).strip()}")
    md += ["", "### Next steps"]
    if weak:
        md.append(f"- Revise {weak.group(1).split(',')[0].strip()} with a short test this week.")
    if not avg:
        md.append("- Take one test to get a baseline score.")
    md.append({"parent": "- Ask your child to explain one thing they learned today.",
               "teacher": "- Assign a practice set on the weakest area and review it in class."}.get(
        audience, "- Keep a steady routine: a little learning every day beats long sessions once a week."))
    return "\n".join(md)


def dashboard_sync(r, user):
    """Keeps the signed-in learner's uploaded summary; no model work, so no tokens are metered."""
    uid = str((user or {}).get("uid") or (user or {}).get("user_id") or (user or {}).get("id") or "")
    if not uid:
        return 401, {"error": "auth_required", "fail_reason": "Sign in to sync the dashboard."}
    try:
        stats = json.loads(r.p.get("stats") or "{}")
    except ValueError:
        stats = {}
    with _meter_lock:
        dashboard_uploads[uid] = {"summary": r.p.get("summary", ""), "stats": stats}
    return 200, {"reply": "Dashboard summary saved.", "keyword": None, "error": None, "fail_reason": None,
                 "cache_hit": False}


TOOLS = {
    "studymaster": study, "learnlang": study, "syllabuspath": study,
    "logic booster": logic_booster,
    "debate master": debate,
    "confidence booster": confidence,
    "personality development": personality,
    "mental wellness": wellness, "depression control buddy": wellness,
    "be my": be_my,
    "goal achiever": goal,
    "researcher": researcher, "research": researcher,
    "supervisor": supervisor,
    "habit craft": habit,
    "scheduler": scheduler,
    "teachers": teachers,
    "career launch interview": career_interview,
    "career launch": career_launch,
    "stagepro": stagepro,
    "writecheck": write_check,
    "bellalio coder": coder,
    "recall guru": recall_guru,
    "student dashboard": dashboard,
}
